using System.Collections;

namespace Solverex.Matrix;

/// <summary>
/// A one-dimensional tensor of doubles. It enumerates its values without a typed enumerable
/// interface, which is why element detection by interfaces does not report it.
/// </summary>
public sealed class SolverexTensor1D : IEnumerable
{
    private readonly double[] _Values;

    public SolverexTensor1D(double[] values)
    {
        _Values = values;
    }

    public IEnumerator GetEnumerator() => _Values.GetEnumerator();
}
