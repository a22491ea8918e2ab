using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Invisible flexible space; pushes sibling gaps apart along a stack's axis.</summary>
public sealed class Spacer : Widget
{
    public Spacer(float size) { Width = size; Height = size; }
    /// <summary>
    /// Weight 1 with zero measured size means it takes only leftover space along the stack.
    /// </summary>
    public Spacer() { Weight = 1; }  // flexible: expands along the parent stack's axis

    /// <summary>
    /// Measures to nothing; any fixed size comes from the Width and Height set in the constructor.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available) => SizeF.Empty;
}
