using Solverex.Graphics.Canvas.Paths;

namespace Solverex.Graphics.Canvas.Effects;

/// <summary>
/// Apply <c>outer</c> after <c>inner</c>. The conventional Skia convention is
/// that <c>outer</c> appears first in the constructor argument list and
/// executes last.
/// </summary>
public sealed class ComposePathEffect : PathEffect
{
    private readonly PathEffect _outer;
    private readonly PathEffect _inner;

    /// <summary>
    /// Argument order follows Skia: outer comes first but runs last.
    /// </summary>
    public ComposePathEffect(PathEffect outer, PathEffect inner)
    {
        _outer = outer ?? throw new ArgumentNullException(nameof(outer));
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <summary>
    /// Both stages get the same flattening tolerance.
    /// </summary>
    public override VectorPath Apply(VectorPath path, float flatteningTolerance)
        => _outer.Apply(_inner.Apply(path, flatteningTolerance), flatteningTolerance);
}
