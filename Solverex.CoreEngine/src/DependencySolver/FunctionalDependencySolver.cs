/*
 * Declares a static class that holds no members.
 */
namespace Solverex.CoreEngine.DependencySolver;

public static class FunctionalDependencySolver
{
}
