using System.Numerics;

namespace Solverex.DvkView.Rendering;

/// <summary>Where the small things beside a node's pins go, for each way a graph can flow.</summary>
public static class GraphImageRenderer
{
    /// <summary>The gap between an input's label and the detail written after it.</summary>
    private const float DetailGap = 8f;

    /// <summary>
    /// The slot for the detail (a literal or a type) after an input's label, which starts at
    /// <paramref name="start"/> and is <paramref name="labelWidth"/> wide; the slot ends
    /// <paramref name="outputStart"/> after <paramref name="start"/>, where the outputs begin.
    /// Right-to-left, the label runs leftwards from <paramref name="start"/>, and the slot's Start
    /// is its right end, where its right-aligned text is anchored. A Width of zero or less means
    /// there is no room.
    /// </summary>
    public static (float Start, float Width) LiteralSlot(float start, float outputStart, float labelWidth, GraphFlow flow)
    {
        var offset = labelWidth + DetailGap;
        return (flow == GraphFlow.RightToLeft ? start - offset : start + offset, outputStart - offset);
    }

    /// <summary>
    /// The way a dangling wire's stub points, out of the node it hangs from: from an output when
    /// its target is missing, from an input otherwise.
    /// </summary>
    public static Vector2 StubDirection(GraphFlow flow, bool missingTarget) => flow switch
    {
        GraphFlow.TopToBottom => new Vector2(0f, missingTarget ? 1f : -1f),
        GraphFlow.RightToLeft => new Vector2(missingTarget ? -1f : 1f, 0f),
        _ => new Vector2(missingTarget ? 1f : -1f, 0f),
    };
}
