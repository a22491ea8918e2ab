/*
 * Declares an empty sealed class with no members or state.
 */
namespace Solverex.CoreEngine.Types;

public sealed class ProceduralContextConnection
{
} 
