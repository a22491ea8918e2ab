/*
 * Flows children along a main axis, which is width when horizontal and height when vertical, and
 * starts a new line when the next child would pass the wrap limit. MeasureCore measures each child
 * and runs the break rule to report the longest line and the summed line thicknesses. ArrangeCore
 * runs the same rule on the DesiredSize values from that pass, collecting each line and handing it
 * to PlaceLine. The two break rules must stay identical for arranged lines to match the measured
 * size.
 */
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Lays children out and wraps to a new line/column when they run out of space along the
/// wrap axis.
/// </summary>
public class WrapPanel : Panel
{
    private Orientation _orientation;

    /// <summary>Wrap flow direction (horizontal wraps into rows, vertical into columns).</summary>
    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            if (_orientation != value) { _orientation = value; InvalidateMeasure(); }
        }
    }

    /// <summary>Gap between siblings within a line.</summary>
    public float Spacing { get; set; } = 8f;

    /// <summary>Gap between lines.</summary>
    public float LineSpacing { get; set; } = 8f;

    protected override SizeF MeasureCore(SizeF available)
    {
        bool horizontal = _orientation == Orientation.Horizontal;

        // An infinite offer becomes float.MaxValue so the comparison below still works and lines
        // in practice do not wrap.
        float wrapLimit = horizontal
            ? MathF.Max(0f, available.Width - Padding.Horizontal)
            : MathF.Max(0f, available.Height - Padding.Vertical);
        // A wrap panel needs a real bound to know when to wrap; guard unbounded parents.
        if (!float.IsFinite(wrapLimit)) wrapLimit = float.MaxValue;

        float lineMain = 0f;
        float lineCross = 0f;
        float maxMain = 0f;
        float totalCross = 0f;
        bool first = true;

        foreach (Widget child in VisibleChildren())
        {
            SizeF measured = child.Measure(horizontal
                ? new SizeF(wrapLimit, float.PositiveInfinity)
                : new SizeF(float.PositiveInfinity, wrapLimit));

            float childMain = horizontal ? measured.Width : measured.Height;
            float childCross = horizontal ? measured.Height : measured.Width;

            // Example: limit 100, Spacing 8, widths 60, 30, 20: 60 starts the line, 30 advances 38
            // to 98, and 20 would advance 28 to 126, so it starts a new line and maxMain becomes
            // 98. A line's first child never wraps, so a child longer than the limit gets a line
            // to itself.
            float advance = first ? childMain : childMain + Spacing;
            if (!first && lineMain + advance > wrapLimit)
            {
                maxMain = MathF.Max(maxMain, lineMain);
                // LineSpacing is added only when a further line begins, so there is no gap after
                // the last line.
                totalCross += lineCross + LineSpacing;
                lineMain = childMain;
                lineCross = childCross;
            }
            else
            {
                lineMain += advance;
                lineCross = MathF.Max(lineCross, childCross);
            }
            first = false;
        }

        maxMain = MathF.Max(maxMain, lineMain);
        totalCross += lineCross;

        return horizontal
            ? new SizeF(maxMain + Padding.Horizontal, totalCross + Padding.Vertical)
            : new SizeF(totalCross + Padding.Horizontal, maxMain + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        bool horizontal = _orientation == Orientation.Horizontal;
        // Breaks are recomputed against the arranged extent, which can differ from the measure
        // offer.
        float wrapLimit = horizontal ? content.Width : content.Height;

        var line = new List<Widget>();
        float lineMain = 0f;
        float lineCross = 0f;
        float crossOffset = 0f;
        bool first = true;

        foreach (Widget child in VisibleChildren())
        {
            float childMain = horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            float childCross = horizontal ? child.DesiredSize.Height : child.DesiredSize.Width;

            float advance = first ? childMain : childMain + Spacing;
            if (!first && lineMain + advance > wrapLimit)
            {
                PlaceLine(line, content, horizontal, crossOffset, lineCross);
                line.Clear();
                crossOffset += lineCross + LineSpacing;
                lineMain = 0f;
                lineCross = 0f;
                // Resetting first lets the wrapped child start its line without a leading Spacing.
                first = true;
                advance = childMain;
            }

            line.Add(child);
            lineMain += advance;
            lineCross = MathF.Max(lineCross, childCross);
            first = false;
        }
        // Flushes the last line; with no visible children the list is empty and nothing is placed.
        PlaceLine(line, content, horizontal, crossOffset, lineCross);
    }

    private void PlaceLine(List<Widget> line, RectF content, bool horizontal, float crossOffset, float lineCross)
    {
        float main = 0f;
        for (int i = 0; i < line.Count; i++)
        {
            Widget child = line[i];
            if (i > 0) main += Spacing;

            float childMain = horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            // Each child keeps its desired length along the main axis and is stretched across to
            // lineCross, the thickest child in its line.
            RectF slot = horizontal
                ? RectF.FromXYWH(content.Left + main, content.Top + crossOffset, childMain, lineCross)
                : RectF.FromXYWH(content.Left + crossOffset, content.Top + main, lineCross, childMain);

            child.Arrange(slot);
            main += childMain;
        }
    }
}
