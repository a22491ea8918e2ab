/*
 * Holds placement data for showing nodes on a canvas: a position and a size for each node. Size
 * defaults to 200 by 100 units in both the decorator and the layout entry. CanvasLayout collects
 * one CanvasLayoutPosition per placed node, and each position starts at the origin.
 */
namespace Solverex.CoreEngine.Document.AbstractStandard.NodeDecorators;

using System.Numerics;

[Obsolete("Wrong pattern. SolverexStandardNodeDecorator is text-based and not OOP, so we shouldn't rely on OOP throughout the serialization chain untill at the application level. Instead, put some text based properties to identify 'subtypes'.")]
public sealed class CanvasPositionDecorator : SolverexAbstractStandardNode.SolverexAbstractStandardNodeDecorator
{
    public CanvasPositionDecorator(Vector2 position)
    {
        Position = position;
        Size = new Vector2(200, 100);
    }

    public Vector2 Position { get; set; }

    public Vector2 Size { get; set; }
}

[Obsolete("Will replace with decorator above.")]
public sealed class CanvasLayout
{
    public List<CanvasLayoutPosition> Placements { get; set; } = [];
}

public sealed class CanvasLayoutPosition
{
    public CanvasLayoutPosition(SolverexAbstractStandardNode node)
    {
        Node = node;
    }

    public SolverexAbstractStandardNode Node { get; }

    public Vector2 Position { get; set; } = Vector2.Zero;

    public Vector2 CanonicalSize { get; set; } = new Vector2(200, 100);
}
