/*
 * Draws charts from lists of numeric values. ChartSeries holds one named, optionally colored list.
 * Chart draws line, area, bar, stacked-bar, scatter, pie or donut forms of those series through a
 * ShadowPainter. DrawCore cuts the title and legend strips from the content bounds, computes the
 * value range and axis width, then dispatches to one Draw method and stores the resulting plot
 * rectangle in _plotArea. The pointer handlers use that rectangle in CategoryAt to set
 * _hoverIndex, which the next draw reads for highlighting. Sparkline is a separate widget that
 * draws one line scaled to its own minimum and maximum.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>One data series for a <see cref="Chart" />.</summary>
public sealed class ChartSeries
{
    /// <summary>Creates a series.</summary>
    public ChartSeries(string name, IEnumerable<double> values)
    {
        Name = name;
        // ToList builds a new list, so later changes to the caller's sequence do not reach the
        // series; the Values list itself can still be edited in place.
        Values = values.ToList();
    }

    /// <summary>Series name, used in the legend.</summary>
    public string Name { get; set; }

    /// <summary>Data values.</summary>
    public List<double> Values { get; }

    /// <summary>Gets or sets an explicit series color.</summary>
    public ColorElement? Color { get; set; }

    /// <summary>Gets or sets whether the series is filled under its line.</summary>
    public bool Filled { get; set; }

    /// <summary>Gets or sets whether the series is drawn.</summary>
    public bool Visible { get; set; } = true;
}

/// <summary>A cartesian or pie chart.</summary>
public class Chart : Widget
{
    protected override AccessibleRole DefaultRole => AccessibleRole.Chart;
    /// <summary>
    /// An empty title gives no accessible name rather than an empty one.
    /// </summary>
    protected override string? DefaultAccessibleName => Title.Length > 0 ? Title : null;
    /// <summary>
    /// A series' position in this list is its palette index and legend order; hidden series keep
    /// their position, so colors of the others do not shift when one is hidden.
    /// </summary>
    private readonly List<ChartSeries> _series = new();
    private readonly List<string> _categories = new();
    /// <summary>
    /// Category or value index under the pointer, or -1 for none; written by the pointer handlers
    /// and read by DrawLines, DrawBars and DrawPie.
    /// </summary>
    private int _hoverIndex = -1;
    /// <summary>
    /// Written by DrawCore after the title, legend and axis strips are cut, and read by CategoryAt;
    /// while it is still empty, CategoryAt falls back to ContentBounds.
    /// </summary>
    private RectF _plotArea;

    /// <summary>Raised when a point or slice is activated.</summary>
    public event Action<int>? CategoryActivated;

    /// <summary>Gets or sets the chart title.</summary>
    public string Title { get; set; } = string.Empty;
    /// <summary>Gets the series.</summary>
    public IReadOnlyList<ChartSeries> Series => _series;
    /// <summary>Gets the category labels.</summary>
    public IList<string> Categories => _categories;

    /// <summary>Gets or sets the chart form.</summary>
    public ChartKind Kind { get; set; }
    /// <summary>Gets or sets whether grid lines are shown.</summary>
    public bool ShowGrid { get; set; } = true;
    /// <summary>Gets or sets whether numeric axis labels are shown.</summary>
    public bool ShowAxes { get; set; } = true;
    /// <summary>Gets or sets whether the legend is shown.</summary>
    public bool ShowLegend { get; set; } = true;
    /// <summary>Gets or sets whether bar values are labeled.</summary>
    public bool ShowValueLabels { get; set; }
    /// <summary>Gets or sets the curve and ring stroke width.</summary>
    public float LineWidth { get; set; } = 2;
    /// <summary>Gets or sets point marker radius, zero for unmarked lines.</summary>
    public float PointRadius { get; set; } = 3;
    /// <summary>Gets or sets the value labeler.</summary>
    public Func<double, string> ValueFormat { get; set; } = value => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Gets or sets an explicit minimum value, otherwise computed from data.</summary>
    public double? MinimumValue { get; set; }
    /// <summary>Gets or sets an explicit maximum value, otherwise computed from data.</summary>
    public double? MaximumValue { get; set; }
    /// <summary>Gets or sets whether the value range is forced to include zero (automatic for bars).</summary>
    public bool? IncludeZero { get; set; }

    /// <summary>Creates an empty chart.</summary>
    public Chart()
    {
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>Assigns category labels for the horizontal axis.</summary>
    public Chart WithCategories(params string[] categories)
    {
        _categories.Clear();
        _categories.AddRange(categories);
        // Replaces rather than appends, and returns the chart so calls can be chained.
        InvalidateVisual();
        return this;
    }

    /// <summary>Adds a series.</summary>
    public ChartSeries Add(string name, params double[] values)
    {
        // Returns the new series so the caller can still set Color, Filled or Visible on it.
        var series = new ChartSeries(name, values);
        _series.Add(series);
        InvalidateVisual();
        return series;
    }

    /// <summary>Adds a prebuilt series.</summary>
    public void Add(ChartSeries series)
    {
        _series.Add(series);
        InvalidateVisual();
    }

    /// <summary>Removes all series and categories.</summary>
    public void Clear()
    {
        _series.Clear();
        _categories.Clear();
        InvalidateVisual();
    }

    public override bool IsInteractive => true;
    protected override bool IsLayoutBoundary => true;

    protected override SizeF MeasureCore(SizeF available)
    {
        // Unbounded space falls back to 320 by 200, then each side is raised to at least 120 by
        // 90; for example (Infinity, 50) measures as (320, 90).
        float width = float.IsFinite(available.Width) ? available.Width : 320;
        float height = float.IsFinite(available.Height) ? available.Height : 200;
        return new SizeF(MathF.Max(120, width), MathF.Max(90, height));
    }

    /// <summary>
    /// An explicit series color wins; otherwise the palette color for the series' position in the
    /// full list, hidden series included.
    /// </summary>
    private ColorElement ColorFor(int index) => _series[index].Color ?? Palette.Series(index);

    /// <summary>Whether the value range should include zero.</summary>
    private bool WantsZero => IncludeZero ?? Kind is ChartKind.Area or ChartKind.Bar or ChartKind.StackedBar;

    /// <summary>Computes the data range.</summary>
    private (double Minimum, double Maximum) ValueRange()
    {
        // Inverted sentinels: if no value updates them, minimum stays above maximum, which the
        // check below detects.
        double minimum = double.MaxValue;
        double maximum = double.MinValue;
        if (Kind == ChartKind.StackedBar)
        {
            // The stack count is the longest visible series; shorter series simply add nothing at
            // the missing indices.
            int length = _series.Where(s => s.Visible).Select(s => s.Values.Count).DefaultIfEmpty(0).Max();
            for (int i = 0; i < length; i++)
            {
                double sum = 0;
                foreach (var series in _series)
                {
                    if (series.Visible && i < series.Values.Count)
                    {
                        sum += series.Values[i];
                    }
                }
                // Each stack's signed total is one candidate, and 0 is always folded into the
                // minimum; stacks of 3 and 5 give 0..5, and a stack of +4 and -1 counts as 3.
                minimum = Math.Min(minimum, Math.Min(0, sum));
                maximum = Math.Max(maximum, sum);
            }
        }
        else
        {
            foreach (var series in _series)
            {
                if (!series.Visible)
                {
                    continue;
                }
                foreach (double value in series.Values)
                {
                    minimum = Math.Min(minimum, value);
                    maximum = Math.Max(maximum, value);
                }
            }
        }
        // No visible values at all yields the default range 0..1.
        if (minimum > maximum)
        {
            minimum = 0;
            maximum = 1;
        }
        // Bars, stacked bars and areas pull zero into the range unless IncludeZero is set
        // explicitly; values 20..40 become 0..40.
        if (WantsZero)
        {
            minimum = Math.Min(minimum, 0);
            maximum = Math.Max(maximum, 0);
        }
        // A flat range is widened upward by one so the mapping never divides by zero; a lone 7
        // with no zero forced gives 7..8.
        if (Math.Abs(maximum - minimum) < 1e-9)
        {
            maximum = minimum + 1;
        }
        // Explicit bounds replace the computed ones one by one, after every adjustment above.
        return (MinimumValue ?? minimum, MaximumValue ?? maximum);
    }

    /// <summary>Picks 1/2/5 step that yields roughly the requested tick count.</summary>
    private static double NiceStep(double range, int targetTicks)
    {
        // Non-positive ranges or tick counts fall back to a step of 1.
        if (range <= 0 || targetTicks <= 0)
        {
            return 1;
        }
        // Scales the raw step to a fraction in [1, 10) and rounds it up to 1, 2, 5 or 10; range 37
        // over 5 ticks gives raw 7.4, fraction 7.4, step 10, while range 0.8 gives raw 0.16,
        // magnitude 0.1, fraction 1.6, step 0.2.
        double raw = range / targetTicks;
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double fraction = raw / magnitude;
        double nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 5 ? 5 : 10;
        return nice * magnitude;
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        RectF content = ContentBounds;
        // With no series nothing is drawn, and _plotArea keeps its previous value.
        if (content.IsEmpty || _series.Count == 0)
        {
            return;
        }
        // The caption font is shared by the legend, tick labels, category labels and value labels.
        Font axisFont = painter.Fonts.Get(TextScale.Caption);

        // Title, then legend, are cut from the content before the plot is laid out, so both reduce
        // the plot area; the resulting area is kept for the hit test in CategoryAt.
        if (Title.Length > 0)
        {
            RectF header = content.CutTop(24, out content);
            painter.DrawText(Title, header, painter.Fonts.Get(TextScale.Body, FontWeight.SemiBold), painter.Colors.Text, HorizontalAlignment.Left, VerticalAlignment.Middle);
        }
        if (ShowLegend && _series.Count > 1)
        {
            // The legend appears only with two or more series in the list, counting hidden ones.
            RectF strip = content.CutBottom(22, out content);
            DrawLegend(painter, strip, axisFont);
        }

        if (Kind is ChartKind.Pie or ChartKind.Donut)
        {
            // Pie and donut charts use all remaining content and skip the range, grid and axes.
            _plotArea = content;
            DrawPie(painter, content, axisFont);
            return;
        }

        var (minimum, maximum) = ValueRange();
        // The axis width comes from the widest tick label, measured with the same step and loop as
        // DrawGrid so every label fits.
        float axisWidth = ShowAxes ? MeasureAxisWidth(painter, axisFont, minimum, maximum) : 0;
        // The bottom category strip is cut before the left axis strip, so the axis strip spans
        // only the plot's height.
        RectF categoryStrip = _categories.Count > 0 && ShowAxes ? content.CutBottom(18, out content) : RectF.Empty;
        RectF axisStrip = axisWidth > 0 ? content.CutLeft(axisWidth, out content) : RectF.Empty;
        RectF plot = content;
        _plotArea = plot;

        if (ShowGrid || ShowAxes)
        {
            DrawGrid(painter, plot, axisStrip, axisFont, minimum, maximum);
        }
        if (!categoryStrip.IsEmpty)
        {
            // Category labels are boxed to the plot's left and right edges so their slots line up
            // with the bar slots.
            DrawCategoryLabels(painter, RectF.FromLTRB(plot.Left, categoryStrip.Top, plot.Right, categoryStrip.Bottom), axisFont);
        }

        switch (Kind)
        {
            case ChartKind.Bar:
            case ChartKind.StackedBar:
                DrawBars(painter, plot, minimum, maximum, axisFont);
                break;
            case ChartKind.Scatter:
                DrawScatter(painter, plot, minimum, maximum);
                break;
            // Covers Line, Area and every other kind not handled above; areas are drawn by
            // DrawLines.
            default:
                DrawLines(painter, plot, minimum, maximum);
                break;
        }
    }

    private float MeasureAxisWidth(ShadowPainter painter, Font font, double minimum, double maximum)
    {
        double step = NiceStep(maximum - minimum, 5);
        float width = 0;
        // Ticks run from the first multiple of step at or above minimum up to maximum, with a
        // small tolerance for rounding drift; -3..37 with step 10 gives 0, 10, 20 and 30.
        for (double value = Math.Ceiling(minimum / step) * step; value <= maximum + step * 1e-3; value += step)
        {
            width = MathF.Max(width, painter.Fonts.MeasureWidth(ValueFormat(value), font));
        }
        // Eight pixels of padding; DrawGrid right-aligns labels six pixels inside the strip.
        return MathF.Ceiling(width) + 8;
    }

    private void DrawGrid(ShadowPainter painter, RectF plot, RectF axis, Font font, double minimum, double maximum)
    {
        Palette palette = painter.Colors;
        double step = NiceStep(maximum - minimum, 5);
        for (double value = Math.Ceiling(minimum / step) * step; value <= maximum + step * 1e-3; value += step)
        {
            float y = ValueToY(plot, value, minimum, maximum);
            if (ShowGrid)
            {
                // The tick at zero gets the stronger border color so the zero line stands out.
                bool axisLine = Math.Abs(value) < step * 1e-3;
                painter.HorizontalRule(plot.Left, plot.Right, y, axisLine ? palette.BorderStrong : palette.Divider, 1);
            }
            if (!axis.IsEmpty)
            {
                // Each label sits in a 16-pixel-tall box centered on its tick.
                painter.DrawText(ValueFormat(value), RectF.FromLTRB(axis.Left, y - 8, axis.Right - 6, y + 8), font, palette.TextFaint, HorizontalAlignment.Right, VerticalAlignment.Middle);
            }
        }
    }

    private void DrawCategoryLabels(ShadowPainter painter, RectF strip, Font font)
    {
        if (_categories.Count == 0)
        {
            return;
        }
        // One equal slot per category across the plot width.
        float slot = strip.Width / _categories.Count;
        // Labels are thinned so each shown one gets about five digits of width; with a 40-pixel
        // sample and 15-pixel slots the stride is ceil(2.67) = 3. MathF.Max keeps a zero-width
        // slot from dividing by zero.
        int stride = Math.Max(1, (int)MathF.Ceiling(painter.Fonts.MeasureWidth("00000", font) / MathF.Max(1, slot)));
        for (int i = 0; i < _categories.Count; i += stride)
        {
            RectF cell = RectF.FromXYWH(strip.Left + slot * i, strip.Top, slot, strip.Height);
            painter.DrawText(_categories[i], cell, font, painter.Colors.TextFaint, HorizontalAlignment.Center, VerticalAlignment.Middle);
        }
    }

    private void DrawLegend(ShadowPainter painter, RectF strip, Font font)
    {
        float x = strip.Left;
        for (int i = 0; i < _series.Count; i++)
        {
            if (!_series[i].Visible)
            {
                continue;
            }
            // Entry width is the text plus 22 pixels: an 8-pixel swatch, a 5-pixel gap, and the
            // rest as spacing before the next entry.
            float width = painter.Fonts.MeasureWidth(_series[i].Name, font) + 22;
            // Entries stop at the first one that does not fit, so later series are left out of the
            // legend entirely.
            if (x + width > strip.Right)
            {
                break;
            }
            painter.FillRoundRect(RectF.FromXYWH(x, strip.MidY - 4, 8, 8), new CornerRadius(2), ColorFor(i));
            painter.DrawText(_series[i].Name, RectF.FromLTRB(x + 13, strip.Top, x + width, strip.Bottom), font, painter.Colors.TextMuted, HorizontalAlignment.Left, VerticalAlignment.Middle);
            x += width;
        }
    }

    private static float ValueToY(RectF plot, double value, double minimum, double maximum)
    {
        double span = maximum - minimum;
        double normalized = (value - minimum) / span;
        // Linear map in which minimum lands on the bottom edge and maximum on the top; with a
        // 100-pixel plot and range 0..50, the value 20 lands 40 pixels above the bottom. Values
        // outside the range fall outside the plot.
        return plot.Bottom - (float)(normalized * plot.Height);
    }

    private void DrawLines(ShadowPainter painter, RectF plot, double minimum, double maximum)
    {
        for (int s = 0; s < _series.Count; s++)
        {
            ChartSeries series = _series[s];
            if (!series.Visible || series.Values.Count == 0)
            {
                continue;
            }
            ColorElement color = ColorFor(s);
            int count = series.Values.Count;
            // Points span the full width edge to edge; five values on 200 pixels sit 50 apart, and
            // a single value sits at the left edge.
            float step = count > 1 ? plot.Width / (count - 1) : 0;
            var points = new Vector2[count];
            for (int i = 0; i < count; i++)
            {
                points[i] = new Vector2(plot.Left + step * i, ValueToY(plot, series.Values[i], minimum, maximum));
            }
            if (Kind == ChartKind.Area || series.Filled)
            {
                // The fill baseline is zero clamped into the range: 10..50 fills down to 10 at the
                // bottom, and -20..-5 fills up to -5 at the top.
                float baseline = ValueToY(plot, Math.Max(minimum, Math.Min(0, maximum)), minimum, maximum);
                // The polygon is the line plus two points dropped to the baseline under the last
                // and first points.
                var area = new Vector2[count + 2];
                Array.Copy(points, area, count);
                area[count] = new Vector2(points[^1].X, baseline);
                area[count + 1] = new Vector2(points[0].X, baseline);
                // The vertical gradient spans the whole plot, fading from 0.32 to 0.02 of the
                // series color, so every series fades at the same heights.
                var gradient = Shader.CreateLinearGradient(new Vector2(plot.Left, plot.Top), new Vector2(plot.Left, plot.Bottom), [Colors.Fade(color, 0.32f), Colors.Fade(color, 0.02f)], [0, 1]);
                painter.Canvas.Save();
                var areaPath = new VectorPath();
                areaPath.AddPoly(area, close: true);
                painter.Canvas.DrawPath(areaPath, new Paint { Style = PaintStyle.Fill, Shader = gradient, IsAntialias = true });
                painter.Canvas.Restore();
            }
            painter.StrokePolyline(points, color, LineWidth);
            // Markers are skipped for series longer than 64 points; a hovered marker grows by 1.5
            // pixels.
            if (PointRadius > 0 && count <= 64)
            {
                for (int i = 0; i < count; i++)
                {
                    bool hover = i == _hoverIndex;
                    painter.FillCircle(points[i], hover ? PointRadius + 1.5f : PointRadius, color);
                    // A surface-colored inner circle 1.2 pixels smaller turns each marker into a
                    // ring.
                    painter.FillCircle(points[i], (hover ? PointRadius + 1.5f : PointRadius) - 1.2f, painter.Colors.Surface);
                }
            }
        }
    }

    private void DrawScatter(ShadowPainter painter, RectF plot, double minimum, double maximum)
    {
        for (int s = 0; s < _series.Count; s++)
        {
            ChartSeries series = _series[s];
            if (!series.Visible)
            {
                continue;
            }
            ColorElement color = ColorFor(s);
            int count = series.Values.Count;
            // Scatter uses the same edge-to-edge x spacing as lines, so x encodes only the index.
            float step = count > 1 ? plot.Width / (count - 1) : 0;
            for (int i = 0; i < count; i++)
            {
                var point = new Vector2(plot.Left + step * i, ValueToY(plot, series.Values[i], minimum, maximum));
                // The radius is PointRadius + 1, so dots still show when PointRadius is zero.
                painter.FillCircle(point, PointRadius + 1, Colors.Fade(color, 0.75f));
            }
        }
    }

    private void DrawBars(ShadowPainter painter, RectF plot, double minimum, double maximum, Font font)
    {
        // Only visible series take part, so hiding one widens the remaining grouped bars.
        var visible = _series.Where(s => s.Visible).ToList();
        if (visible.Count == 0)
        {
            return;
        }
        int length = visible.Select(s => s.Values.Count).DefaultIfEmpty(0).Max();
        if (length == 0)
        {
            return;
        }
        // The slot count is the longest visible series, not the number of categories.
        float slot = plot.Width / length;
        float baseline = ValueToY(plot, Math.Max(minimum, Math.Min(0, maximum)), minimum, maximum);
        for (int i = 0; i < length; i++)
        {
            RectF cell = RectF.FromXYWH(plot.Left + slot * i, plot.Top, slot, plot.Height);
            // The inset is 14% of the slot with a 2-pixel minimum; a 50-pixel slot leaves 7 pixels
            // on each side.
            float inset = MathF.Max(2, slot * 0.14f);
            if (Kind == ChartKind.StackedBar)
            {
                double sum = 0;
                foreach (var series in visible)
                {
                    if (i >= series.Values.Count)
                    {
                        continue;
                    }
                    double value = series.Values[i];
                    // Each stacked segment runs from the running total to the new total, so a
                    // negative value draws downward from where the stack stood; stacked segments
                    // get no hover tint.
                    float from = ValueToY(plot, sum, minimum, maximum);
                    sum += value;
                    float to = ValueToY(plot, sum, minimum, maximum);
                    RectF bar = RectF.FromLTRB(cell.Left + inset, MathF.Min(from, to), cell.Right - inset, MathF.Max(from, to));
                    painter.FillRect(bar, ColorFor(_series.IndexOf(series)));
                }
            }
            else
            {
                // Grouped bars share the inset cell equally; a 50-pixel slot with 3 visible series
                // gives (50 - 14) / 3 = 12 pixels each, less the 1-pixel gap taken below.
                float barWidth = (cell.Width - inset * 2) / visible.Count;
                for (int group = 0; group < visible.Count; group++)
                {
                    if (i >= visible[group].Values.Count)
                    {
                        continue;
                    }
                    double value = visible[group].Values[i];
                    float top = ValueToY(plot, value, minimum, maximum);
                    RectF bar = RectF.FromLTRB(cell.Left + inset + barWidth * group, MathF.Min(top, baseline), cell.Left + inset + barWidth * (group + 1) - 1, MathF.Max(top, baseline));
                    // A zero-height bar is kept one pixel tall so zero values still show.
                    if (bar.Height < 1)
                    {
                        bar = RectF.FromLTRB(bar.Left, bar.Top, bar.Right, bar.Top + 1);
                    }
                    ColorElement color = ColorFor(_series.IndexOf(visible[group]));
                    if (i == _hoverIndex)
                    {
                        // The hovered category is lightened 18% toward white in every series of
                        // the group.
                        color = Colors.Lerp(color, Colors.White, 0.18f);
                    }
                    painter.FillRoundRect(bar, CornerRadius.Top(MathF.Min(3, bar.Width * 0.25f)), color);
                    // A value label is placed above the bar only when the bar is taller than 14
                    // pixels.
                    if (ShowValueLabels && bar.Height > 14)
                    {
                        painter.DrawText(ValueFormat(value), RectF.FromLTRB(bar.Left, bar.Top - 15, bar.Right, bar.Top), font, painter.Colors.TextMuted, HorizontalAlignment.Center, VerticalAlignment.Middle);
                    }
                }
            }
        }
    }

    private void DrawPie(ShadowPainter painter, RectF area, Font font)
    {
        // Only the first visible series is drawn as a pie; non-positive values get no slice.
        var series = _series.FirstOrDefault(s => s.Visible);
        if (series is null || series.Values.Count == 0)
        {
            return;
        }
        double sum = series.Values.Where(v => v > 0).Sum();
        if (sum <= 0)
        {
            return;
        }
        // The 0.42 radius factor is repeated in CategoryAt; both must change together.
        float radius = MathF.Min(area.Width, area.Height) * 0.42f;
        Vector2 center = area.Center;
        // Slices start at -90 degrees, which CategoryAt's +90 shift maps to its zero.
        float start = -90;
        for (int i = 0; i < series.Values.Count; i++)
        {
            double value = series.Values[i];
            if (value <= 0)
            {
                continue;
            }
            float sweep = (float)(value / sum * 360);
            // Slice colors come from the palette by value index, not from the series' Color.
            ColorElement color = Palette.Series(i);
            // The hovered slice is pushed 6 pixels outward along its bisecting angle.
            Vector2 offset = i == _hoverIndex ? new Vector2(MathF.Cos((start + sweep * 0.5f) * MathF.PI / 180), MathF.Sin((start + sweep * 0.5f) * MathF.PI / 180)) * 6 : Vector2.Zero;
            painter.FillPie(center + offset, radius, start, sweep, color);
            start += sweep;
        }
        if (Kind == ChartKind.Donut)
        {
            // The donut hole is a surface-colored circle at 0.58 of the radius painted over the
            // slices.
            painter.FillCircle(center, radius * 0.58f, painter.Colors.Surface);
        }
        if (_categories.Count > 0 && ShowValueLabels)
        {
            start = -90;
            // Label angles are rebuilt with the same skipping as the fill loop, so each label
            // stays centered on its slice; labels stop at the shorter of values and categories.
            for (int i = 0; i < series.Values.Count && i < _categories.Count; i++)
            {
                double value = series.Values[i];
                if (value <= 0)
                {
                    continue;
                }
                float sweep = (float)(value / sum * 360);
                float angle = (start + sweep * 0.5f) * MathF.PI / 180;
                // For a donut, 0.79 is midway between the 0.58 hole and the rim; a pie uses 0.62.
                float labelRadius = radius * (Kind == ChartKind.Donut ? 0.79f : 0.62f);
                var position = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * labelRadius;
                // Text color is chosen for contrast against that slice's palette color.
                painter.DrawText(_categories[i], RectF.FromCenter(position, 80, 16), font, Colors.ContrastingText(Palette.Series(i)), HorizontalAlignment.Center, VerticalAlignment.Middle);
                start += sweep;
            }
        }
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        int index = CategoryAt(point);
        // A redraw is requested only when the hovered index actually changes.
        if (index == _hoverIndex)
        {
            return;
        }
        _hoverIndex = index;
        InvalidateVisual();
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        if (_hoverIndex < 0)
        {
            return;
        }
        _hoverIndex = -1;
        InvalidateVisual();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        // Only the left button activates; other buttons are ignored.
        if (button != PointerButton.Left)
        {
            return;
        }
        int index = CategoryAt(point);
        if (index >= 0)
        {
            // The raised index is a value index, which is also the category index when categories
            // are set.
            CategoryActivated?.Invoke(index);
        }
    }

    private int CategoryAt(Vector2 point)
    {
        RectF content = ContentBounds;
        if (!content.Contains(point))
        {
            return -1;
        }
        // The visible series' longest length bounds every index returned.
        int length = _series.Where(s => s.Visible).Select(s => s.Values.Count).DefaultIfEmpty(0).Max();
        if (length == 0)
        {
            return -1;
        }
        RectF area = _plotArea.IsEmpty ? content : _plotArea;
        if (Kind is ChartKind.Pie or ChartKind.Donut)
        {
            Vector2 offset = point - area.Center;
            // The radius must match DrawPie's 0.42 factor, measured on the same bounds DrawPie
            // used after the title and legend strips were cut.
            float radius = MathF.Min(area.Width, area.Height) * 0.42f;
            if (offset.Length() > radius)
            {
                return -1;
            }
            // Shifts the angle by +90 and wraps it into [0, 360): a point above the center gives
            // 0, right 90, below 180, and left 270.
            float angle = MathF.Atan2(offset.Y, offset.X) * 180 / MathF.PI + 90;
            if (angle < 0)
            {
                angle += 360;
            }
            ChartSeries first = _series.FirstOrDefault(s => s.Visible);
            if (first is null)
            {
                return -1;
            }
            // The sum and skipping rules repeat DrawPie's, so hit slices match the drawn ones.
            double sum = first.Values.Where(v => v > 0).Sum();
            if (sum <= 0)
            {
                return -1;
            }
            float start = 0;
            for (int i = 0; i < first.Values.Count; i++)
            {
                if (first.Values[i] <= 0)
                {
                    continue;
                }
                float sweep = (float)(first.Values[i] / sum * 360);
                if (angle >= start && angle < start + sweep)
                {
                    return i;
                }
                start += sweep;
            }
            return -1;
        }
        // Cartesian hits divide the plot width into equal slots, clamped to a valid index.
        // This matches bar slots but not line points, which sit on slot edges.
        float slot = area.Width / length;
        // A point 130 pixels into a 300-pixel plot with 6 slots (50 each) gives index 2; clamping
        // maps the edges into 0..length-1.
        return Math.Clamp((int)((point.X - area.Left) / slot), 0, length - 1);
    }
}

/// <summary>A compact line drawn without axes, just a trend shape.</summary>
public sealed class Sparkline : Widget
{
    private readonly List<double> _values = new();

    /// <summary>Creates a sparkline.</summary>
    public Sparkline(params double[] values)
    {
        // Values are copied in; Values exposes the list for direct edits.
        _values.AddRange(values);
    }

    /// <summary>Gets the values.</summary>
    public IList<double> Values => _values;
    /// <summary>Gets or sets an explicit line color.</summary>
    public ColorElement? Color { get; set; }
    /// <summary>Gets or sets whether the area under the line is filled.</summary>
    public bool Filled { get; set; } = true;
    /// <summary>Gets or sets the line width.</summary>
    public float LineWidth { get; set; } = 1.5f;
    /// <summary>Gets or sets whether the latest value is marked with a dot.</summary>
    public bool MarkLast { get; set; } = true;

    /// <summary>Assigns a new value series.</summary>
    public void SetValues(IEnumerable<double> values)
    {
        // Replaces every value and requests a redraw.
        _values.Clear();
        _values.AddRange(values);
        InvalidateVisual();
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        // Width is at least 48, or 80 when unbounded; height is always 24.
        return new SizeF(float.IsFinite(available.Width) ? MathF.Max(48, available.Width) : 80, 24);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        // Two points are needed for a line; this also keeps the step below from dividing by zero.
        if (_values.Count < 2)
        {
            return;
        }
        RectF area = ContentBounds.Deflate(1, 3);
        if (area.IsEmpty)
        {
            return;
        }
        // Values are scaled to their own minimum and maximum, so the lowest value touches the
        // bottom and the highest the top.
        double minimum = _values.Min();
        double maximum = _values.Max();
        if (Math.Abs(maximum - minimum) < 1e-9)
        {
            // Flat data is widened by one, which puts every point on the bottom edge; 4, 4, 4
            // gives normalized 0 throughout.
            maximum = minimum + 1;
        }
        ColorElement color = Color ?? painter.Colors.Primary;
        // Three values on 100 pixels are placed at 0, 50 and 100.
        float step = area.Width / (_values.Count - 1);
        var points = new Vector2[_values.Count];
        for (int i = 0; i < _values.Count; i++)
        {
            float normalized = (float)((_values[i] - minimum) / (maximum - minimum));
            points[i] = new Vector2(area.Left + step * i, area.Bottom - normalized * area.Height);
        }
        if (Filled)
        {
            // The fill closes down to the area's bottom rather than to zero, since the line is
            // already scaled to its own range.
            var shape = new Vector2[points.Length + 2];
            Array.Copy(points, shape, points.Length);
            shape[^2] = new Vector2(points[^1].X, area.Bottom);
            shape[^1] = new Vector2(points[0].X, area.Bottom);
            painter.FillPolygon(shape, Colors.Fade(color, 0.16f));
        }
        painter.StrokePolyline(points, color, LineWidth);
        if (MarkLast)
        {
            // The end dot grows with the line; the default width of 1.5 gives a 2.3-pixel radius.
            painter.FillCircle(points[^1], LineWidth + 0.8f, color);
        }
    }
}
