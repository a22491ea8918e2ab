/*
 * Two engine choices: Interpretative is 0 and Compiled is 1.
 */
namespace Solverex.CoreEngine.Runtime;

public enum RuntimeEngine
{
    Interpretative,
    Compiled,
}
