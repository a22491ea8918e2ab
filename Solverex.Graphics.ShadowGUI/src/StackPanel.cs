using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Lays children out in a single line, either vertically or horizontally.</summary>
public class StackPanel : Panel
{
    /// <summary>
    /// Pixel gap actually used by measure and arrange; SpacingInUnits overwrites it whenever the
    /// units value is set or the theme changes.
    /// </summary>
    private float _spacing;
    private Orientation _orientation = Orientation.Vertical;
    /// <summary>
    /// NaN means no unit-based spacing is active, so theme changes leave the pixel value alone.
    /// </summary>
    private float _spacingUnits = float.NaN;

    public StackPanel() { }

    public StackPanel(Orientation orientation, float spacing = 0f)
    {
        _orientation = orientation;
        _spacing = spacing;
    }

    /// <summary>Stacking direction.</summary>
    public Orientation Orientation
    {
        get => _orientation;
        set
        {
            if (_orientation != value) { _orientation = value; InvalidateMeasure(); }
        }
    }

    /// <summary>Gap between siblings along the stack axis, in layout pixels. Device-dependent
    /// (pixel) units — set <see cref="SpacingInUnits"/> for a device-independent gap.</summary>
    public float Spacing
    {
        get => _spacing;
        set
        {
            // Clearing the units here stops OnThemeChanged from later replacing a pixel gap set on
            // purpose.
            _spacingUnits = float.NaN; // explicit pixel value wins
            if (_spacing != value) { _spacing = value; InvalidateMeasure(); }
        }
    }

    /// <summary>Gap between siblings along the stack axis, in device-independent units.
    /// Resolved to pixels with the current metrics scale and re-resolves when the theme
    /// changes.</summary>
    public float SpacingInUnits
    {
        get => _spacingUnits;
        set
        {
            _spacingUnits = value;
            // Rounded to whole pixels, e.g. 6 units at scale 1.5 gives 9; NaN turns unit spacing
            // off and resets the gap to 0.
            float resolved = float.IsNaN(value) ? 0f : MathF.Round(value * Metrics.Scale);
            if (_spacing != resolved) { _spacing = resolved; InvalidateMeasure(); }
        }
    }

    protected override void OnThemeChanged(Theme theme)
    {
        base.OnThemeChanged(theme);
        // Re-running the setter re-resolves the stored units against the new Metrics.Scale and
        // invalidates only if the pixel gap changed.
        if (!float.IsNaN(_spacingUnits)) SpacingInUnits = _spacingUnits;
    }

    public static StackPanel Vertical(float spacing = 0f) => new(Orientation.Vertical, spacing);
    public static StackPanel Horizontal(float spacing = 0f) => new(Orientation.Horizontal, spacing);

    /// <summary>
    /// Weighted children are measured after the fixed ones, because their share depends on what the
    /// fixed children and gaps leave over.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available)
    {
        bool horizontal = _orientation == Orientation.Horizontal;

        // Constrain the cross axis only. The stack axis stays unconstrained here so each
        // child reports its natural length; the final stack length is whatever they consume,
        // which lets a Stack shrink-wrap inside containers that probe with infinite size.
        float crossAvailable = horizontal
            ? MathF.Max(0f, available.Height - Padding.Vertical)
            : MathF.Max(0f, available.Width - Padding.Horizontal);

        float stackAvailable = horizontal
            ? MathF.Max(0f, available.Width - Padding.Horizontal)
            : MathF.Max(0f, available.Height - Padding.Vertical);

        int count = 0;
        float totalMain = 0f;  // sum of fixed children main-axis sizes
        float crossMax = 0f;   // widest/tallest child cross size
        float totalWeight = 0f;

        // First pass: fixed (non-weighted) children get measured with an unbounded stack
        // axis so they report their natural size.
        foreach (Widget child in VisibleChildren())
        {
            count++;
            // Weighted children count toward gaps but are not measured here; their weights are
            // summed for the second pass.
            if (child.Weight > 0f) { totalWeight += child.Weight; continue; }

            SizeF measured = child.Measure(horizontal
                ? new SizeF(float.PositiveInfinity, crossAvailable)
                : new SizeF(crossAvailable, float.PositiveInfinity));

            totalMain += horizontal ? measured.Width : measured.Height;
            crossMax = MathF.Max(crossMax, horizontal ? measured.Height : measured.Width);
        }

        // Gaps sit only between visible children, e.g. 4 children with spacing 8 give 24.
        float gaps = count > 1 ? _spacing * (count - 1) : 0f;
        float main = totalMain + gaps;

        // Second pass: weighted children split the remaining main space (when the parent
        // gave us a bounded stack axis). With an unbounded stack axis there is no "remaining"
        // space to divide, so weighted children just measure at their natural size.
        float remainingMain = MathF.Max(0f, stackAvailable - totalMain - gaps);
        if (totalWeight > 0f && float.IsFinite(stackAvailable))
        {
            foreach (Widget child in VisibleChildren())
            {
                if (child.Weight <= 0f) continue;
                float share = remainingMain * (child.Weight / totalWeight);
                SizeF measured = child.Measure(horizontal
                    ? new SizeF(share, crossAvailable)
                    : new SizeF(crossAvailable, share));
                crossMax = MathF.Max(crossMax, horizontal ? measured.Height : measured.Width);
            }
            // The whole remainder is claimed regardless of what weighted children report, so a
            // bounded stack fills its stack axis.
            main += remainingMain;
        }
        else if (totalWeight > 0f)
        {
            // Unbounded stack axis: measure weighted children unbounded too, so they too
            // shrink-wrap rather than flooding the parent.
            foreach (Widget child in VisibleChildren())
            {
                if (child.Weight <= 0f) continue;
                SizeF measured = child.Measure(horizontal
                    ? new SizeF(float.PositiveInfinity, crossAvailable)
                    : new SizeF(crossAvailable, float.PositiveInfinity));
                main += horizontal ? measured.Width : measured.Height;
                crossMax = MathF.Max(crossMax, horizontal ? measured.Height : measured.Width);
            }
        }

        return horizontal
            ? new SizeF(main + Padding.Horizontal, crossMax + Padding.Vertical)
            : new SizeF(crossMax + Padding.Horizontal, main + Padding.Vertical);
    }

    /// <summary>
    /// Arrange trusts the DesiredSize values from the last measure; fixed children are never
    /// re-measured here.
    /// </summary>
    protected override void ArrangeCore(RectF content)
    {
        bool horizontal = _orientation == Orientation.Horizontal;
        float available = horizontal ? content.Width : content.Height;

        int count = 0;
        float fixedTotal = 0f;
        float totalWeight = 0f;

        foreach (Widget child in VisibleChildren())
        {
            count++;
            if (child.Weight > 0f) { totalWeight += child.Weight; continue; }
            fixedTotal += horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
        }

        float gaps = count > 1 ? _spacing * (count - 1) : 0f;
        // Weighted children share only what is left after fixed sizes and gaps, never a negative
        // amount.
        float remaining = MathF.Max(0f, available - fixedTotal - gaps);

        float cursor = horizontal ? content.Left : content.Top;

        int weightedSeen = 0;
        int weightedTotal = 0;
        foreach (Widget child in VisibleChildren())
            if (child.Weight > 0f) weightedTotal++;

        bool first = true;
        float weightedConsumed = 0f;

        foreach (Widget child in VisibleChildren())
        {
            // Spacing is added before every child except the first, matching the count - 1 gaps
            // used in measure.
            if (!first) cursor += _spacing;
            first = false;

            float extent;
            if (child.Weight > 0f && totalWeight > 0f)
            {
                weightedSeen++;
                // Force-consume any float remainder into the last weighted child so the
                // run exactly fills the content rect.
                extent = weightedSeen == weightedTotal
                    ? MathF.Max(0f, remaining - weightedConsumed)
                    : MathF.Round(remaining * (child.Weight / totalWeight));
                weightedConsumed += extent;
            }
            else
            {
                extent = horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
            }

            // Each child is stretched across the full cross axis of the content rect, whatever its
            // desired cross size.
            RectF childRect = horizontal
                ? RectF.FromXYWH(cursor, content.Top, extent, content.Height)
                : RectF.FromXYWH(content.Left, cursor, content.Width, extent);

            child.Arrange(childRect);
            cursor += extent;
        }
    }
}
