using System.Reflection;

namespace Solverex.CoreEngine.Serialization.ZoraParser.Node;

/// <summary>
/// A constructor or method a DSL node's target resolved to.
/// </summary>
public sealed class Callable
{
    public MethodBase Method { get; }

    public Callable(ConstructorInfo constructor)
    {
        Method = constructor;
    }

    public Callable(MethodInfo method)
    {
        Method = method;
    }
}
