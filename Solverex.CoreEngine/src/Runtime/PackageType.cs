/*
 * Five package kinds, numbered 0 through 4 in declaration order.
 */
namespace Solverex.CoreEngine.Runtime;

public enum PackageType
{
    Plugin,
    Module,
    CherryPick,
    Document,
    SourceFile,
}
