using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// 2-D layout panel: children are placed into cells defined by rows and columns, mirroring
/// WPF <c>Grid</c>.
///
/// <para>Track sizes come from <see cref="GridLength"/>: <see cref="GridLength.Auto"/> sizes
/// to the largest child, <see cref="GridLength.Star"/> shares remaining space in proportion
/// to its weight, and a fixed length is exact.</para>
///
/// <para>Children are positioned with <see cref="Widget.GridRow"/> /
/// <see cref="Widget.GridColumn"/> and spanned with <see cref="Widget.GridRowSpan"/> /
/// <see cref="Widget.GridColumnSpan"/>.</para>
/// </summary>
public class Grid : Panel
{
    /// <summary>
    /// Applies only to row gaps; columns always get ColumnSpacing between them.
    /// </summary>
    private bool _collapseEmptyRows;
    private float _rowSpacing;
    private float _columnSpacing;

    private readonly List<GridLength> _rows = new();
    private readonly List<GridLength> _columns = new();
    /// <summary>
    /// Measure caches these track sizes and arrange reads them, so arrange depends on a prior
    /// measure.
    /// </summary>
    private float[] _rowSizes = Array.Empty<float>();
    private float[] _columnSizes = Array.Empty<float>();
    /// <summary>
    /// Row start and end offsets account for gaps skipped by collapsed rows, so spans and placement
    /// read them instead of summing sizes.
    /// </summary>
    private float[] _rowStarts = Array.Empty<float>();
    private float[] _rowEnds = Array.Empty<float>();
    private float _rowSpacingUnits = float.NaN;
    private float _columnSpacingUnits = float.NaN;

    /// <summary>
    /// When true, a row whose resolved size is zero contributes no <see cref="RowSpacing"/> gap,
    /// so its neighbours close up. Default <c>false</c>: every row gets its gap.
    /// </summary>
    public bool CollapseEmptyRows
    {
        get => _collapseEmptyRows;
        set
        {
            if (_collapseEmptyRows == value) return;
            _collapseEmptyRows = value;
            InvalidateMeasure();
        }
    }

    /// <summary>Vertical gap left between consecutive rows. Rows collapsed by
    /// <see cref="CollapseEmptyRows"/> get no gap.</summary>
    public float RowSpacing
    {
        get => _rowSpacing;
        set
        {
            _rowSpacingUnits = float.NaN; // explicit pixel value wins
            if (!_rowSpacing.Equals(value))
            {
                _rowSpacing = value;
                InvalidateMeasure();
            }
        }
    }

    /// <summary>Horizontal gap left between consecutive columns.</summary>
    public float ColumnSpacing
    {
        get => _columnSpacing;
        set
        {
            _columnSpacingUnits = float.NaN; // explicit pixel value wins
            if (!_columnSpacing.Equals(value))
            {
                _columnSpacing = value;
                InvalidateMeasure();
            }
        }
    }

    /// <summary>Vertical gap between rows, in device-independent units. Resolved to pixels
    /// with the current metrics scale and re-resolves when the theme changes.</summary>
    public float RowSpacingInUnits
    {
        get => _rowSpacingUnits;
        set
        {
            _rowSpacingUnits = value;
            // Rounded to whole pixels from the current scale; NaN turns unit spacing off and sets
            // the gap to 0.
            float resolved = float.IsNaN(value) ? 0f : MathF.Round(value * Metrics.Scale);
            if (!_rowSpacing.Equals(resolved)) { _rowSpacing = resolved; InvalidateMeasure(); }
        }
    }

    /// <summary>Horizontal gap between columns, in device-independent units. See
    /// <see cref="RowSpacingInUnits"/>.</summary>
    public float ColumnSpacingInUnits
    {
        get => _columnSpacingUnits;
        set
        {
            _columnSpacingUnits = value;
            float resolved = float.IsNaN(value) ? 0f : MathF.Round(value * Metrics.Scale);
            if (!_columnSpacing.Equals(resolved)) { _columnSpacing = resolved; InvalidateMeasure(); }
        }
    }

    protected override void OnThemeChanged(Theme theme)
    {
        base.OnThemeChanged(theme);
        // Only unit-based spacing is re-resolved; explicitly set pixel values survive theme
        // changes.
        if (!float.IsNaN(_rowSpacingUnits)) RowSpacingInUnits = _rowSpacingUnits;
        if (!float.IsNaN(_columnSpacingUnits)) ColumnSpacingInUnits = _columnSpacingUnits;
    }

    /// <summary>Row track definitions, in order. Missing rows are created (as
    /// <see cref="GridLength.Auto"/>) to fit occupied cells.</summary>
    public IReadOnlyList<GridLength> RowDefinitions => _rows;

    /// <summary>Column track definitions, in order.</summary>
    public IReadOnlyList<GridLength> ColumnDefinitions => _columns;

    // ---- Fluent track configuration ------------------------------------

    /// <summary>Appends a row track.</summary>
    public Grid AddRow(GridLength length) { _rows.Add(length); InvalidateMeasure(); return this; }

    /// <summary>Appends a column track.</summary>
    public Grid AddColumn(GridLength length) { _columns.Add(length); InvalidateMeasure(); return this; }

    /// <summary>
    /// Defines rows from a comma-separated spec, e.g. <c>"auto,*,100"</c>, in
    /// <see cref="GridLength.Parse"/> notation. Replaces existing rows.
    /// </summary>
    public Grid Rows(string spec) { Parse(spec, _rows); InvalidateMeasure(); return this; }

    /// <summary>
    /// Defines columns from a comma-separated spec, e.g. <c>"200,*,auto"</c>, in
    /// <see cref="GridLength.Parse"/> notation. Replaces existing columns.
    /// </summary>
    public Grid Columns(string spec) { Parse(spec, _columns); InvalidateMeasure(); return this; }

    /// <summary>Defines rows directly. Replaces existing rows.</summary>
    public Grid Rows(params GridLength[] lengths)
    {
        _rows.Clear();
        _rows.AddRange(lengths);
        InvalidateMeasure();
        return this;
    }

    /// <summary>Defines columns directly. Replaces existing columns.</summary>
    public Grid Columns(params GridLength[] lengths)
    {
        _columns.Clear();
        _columns.AddRange(lengths);
        InvalidateMeasure();
        return this;
    }

    private static void Parse(string spec, List<GridLength> into)
    {
        into.Clear();
        // Empty entries are dropped, so "auto,,*" gives two tracks, and an empty spec clears every
        // track.
        foreach (string part in spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            into.Add(GridLength.Parse(part));
    }

    /// <summary>Places <paramref name="child"/> into a cell (and optional span) and adds it.</summary>
    public Grid Place(Widget child, int row, int column, int rowSpan = 1, int columnSpan = 1)
    {
        child.GridRow = row;
        child.GridColumn = column;
        // Spans below 1 are raised to 1 so each placed child covers at least one cell.
        child.GridRowSpan = Math.Max(1, rowSpan);
        child.GridColumnSpan = Math.Max(1, columnSpan);
        Items.Add(child);
        return this;
    }

    // ---- Layout --------------------------------------------------------

    protected override SizeF MeasureCore(SizeF available)
    {
        // Tracks are added before sizing so every child's cell exists; tracks are never removed
        // here.
        EnsureTracks();

        float innerWidth = MathF.Max(0f, available.Width - Padding.Horizontal);
        float innerHeight = MathF.Max(0f, available.Height - Padding.Vertical);

        // Resolve columns first, off the children's desired widths.
        _columnSizes = ResolveTracks(_columns, innerWidth, ColumnSpacing, horizontal: true);

        // Rows are then resolved off their children's desired heights, each child probed at
        // the resolved width of the column(s) it spans.
        _rowSizes = ResolveTracks(_rows, innerHeight, RowSpacing,
            horizontal: false, crossSizes: _columnSizes, crossSpacing: ColumnSpacing);
        // Must follow row resolution, since offsets and the final height depend on the new row
        // sizes.
        ResolveRowOffsets();

        // Re-measure each child at its resolved cell size.
        MeasureChildrenInCells();

        // Column width adds ColumnSpacing between every pair, e.g. columns 100 and 50 with spacing
        // 10 give 160.
        float width = Sum(_columnSizes) + ColumnSpacing * MathF.Max(0f, _columnSizes.Length - 1);
        // The last row's end already holds every non-collapsed gap, so rows are not summed here.
        float height = _rowSizes.Length == 0 ? 0f : _rowEnds[^1];

        return new SizeF(width + Padding.Horizontal, height + Padding.Vertical);
    }

    /// <summary>Computes each row's start and end offset, placing <see cref="RowSpacing"/>
    /// before every row that is not collapsed.</summary>
    private void ResolveRowOffsets()
    {
        if (_rowStarts.Length != _rowSizes.Length)
        {
            _rowStarts = new float[_rowSizes.Length];
            _rowEnds = new float[_rowSizes.Length];
        }

        float cursor = 0f;
        bool any = false;
        for (int i = 0; i < _rowSizes.Length; i++)
        {
            // A collapsed row gets no gap before it and no gap after it, since the next kept row
            // adds its gap only once.
            bool collapse = CollapseEmptyRows && _rowSizes[i] <= 0f;
            if (!collapse)
            {
                // The flag skips a leading gap, so a first row that is kept starts at 0.
                if (any) cursor += RowSpacing;
                any = true;
            }
            _rowStarts[i] = cursor;
            cursor += _rowSizes[i];
            _rowEnds[i] = cursor;
        }
    }

    /// <summary>Height covered by a run of rows, including the gaps between them.</summary>
    private float RowSpan(int start, int span)
    {
        // Start and span are clamped so an out-of-range row or span never indexes past the arrays.
        if (_rowSizes.Length == 0) return 0f;
        start = Math.Clamp(start, 0, _rowSizes.Length - 1);
        int last = Math.Clamp(start + span - 1, start, _rowSizes.Length - 1);
        // Measured from the first row's start to the last row's end, so the gaps inside the span
        // are included.
        return MathF.Max(0f, _rowEnds[last] - _rowStarts[start]);
    }

    /// <summary>
    /// Measures each visible child at the size of the cell (or span of cells) it occupies.
    /// </summary>
    private void MeasureChildrenInCells()
    {
        if (_columnSizes.Length == 0 || _rowSizes.Length == 0) return;
        foreach (Widget child in VisibleChildren())
        {
            // Out-of-range cell indices are clamped onto the edge tracks rather than skipped.
            int column = Math.Clamp(child.GridColumn, 0, _columnSizes.Length - 1);
            int row = Math.Clamp(child.GridRow, 0, _rowSizes.Length - 1);
            int columnSpan = Math.Clamp(child.GridColumnSpan, 1, _columnSizes.Length - column);
            int rowSpan = Math.Clamp(child.GridRowSpan, 1, _rowSizes.Length - row);

            float w = TrackSpan(_columnSizes, column, columnSpan, ColumnSpacing);
            float h = RowSpan(row, rowSpan);

            child.Measure(new SizeF(w, h));
        }
    }

    private static float TrackSpan(float[] sizes, int start, int span, float spacing)
    {
        // Inside gaps only, e.g. span 3 of 40-wide columns with spacing 5 gives 130.
        float extent = spacing * MathF.Max(0f, span - 1);
        int end = Math.Min(sizes.Length, start + span);
        for (int i = start; i < end; i++) extent += sizes[i];
        return MathF.Max(0f, extent);
    }

    /// <summary>Grows the row/column lists to cover any occupied cell.</summary>
    private void EnsureTracks()
    {
        int needRows = 0, needCols = 0;
        // This counts every child, hidden ones included, so hidden children can still add tracks.
        foreach (Widget child in Children)
        {
            needRows = Math.Max(needRows, child.GridRow + Math.Max(1, child.GridRowSpan));
            needCols = Math.Max(needCols, child.GridColumn + Math.Max(1, child.GridColumnSpan));
        }
        while (_rows.Count < needRows) _rows.Add(GridLength.Auto);
        while (_columns.Count < needCols) _columns.Add(GridLength.Auto);
        // An empty grid gets one star row and column, so it fills its space rather than measuring
        // as zero.
        if (_rows.Count == 0) _rows.Add(GridLength.Star);
        if (_columns.Count == 0) _columns.Add(GridLength.Star);
    }

    /// <summary>
    /// Resolves a track list against an available extent.
    ///
    /// <para>Fixed tracks take their resolved length. <c>Auto</c> tracks take the largest desired
    /// size of the single-span children starting in them; when <paramref name="crossSizes"/> is
    /// given, each child is probed at the width of the cross tracks it spans. <c>Star</c> tracks
    /// share what remains by weight.</para>
    /// </summary>
    private float[] ResolveTracks(List<GridLength> definitions, float available, float spacing,
        bool horizontal, float[]? crossSizes = null, float crossSpacing = 0f)
    {
        // The span of the already-resolved cross tracks one child covers, gaps included.
        float CrossExtent(Widget child)
        {
            // Without resolved columns, or when the spanned width is 0, the child is probed
            // unbounded in width instead.
            if (crossSizes == null || crossSizes.Length == 0) return float.PositiveInfinity;
            int ci = Math.Clamp(child.GridColumn, 0, crossSizes.Length - 1);
            int cs = Math.Clamp(child.GridColumnSpan, 1, crossSizes.Length - ci);
            float width = TrackSpan(crossSizes, ci, cs, crossSpacing);
            return width > 0f ? width : float.PositiveInfinity;
        }

        int count = definitions.Count;
        float[] sizes = new float[count];

        float starTotal = 0f;
        float fixedTotal = 0f;

        // Reserve spacing between tracks.
        float spacingTotal = spacing * MathF.Max(0f, count - 1);

        // First pass: fixed and auto tracks consume space.
        for (int i = 0; i < count; i++)
        {
            GridLength length = definitions[i];
            if (length.IsFixed)
            {
                // Fixed lengths are scaled by the current metrics scale.
                sizes[i] = length.Resolve(Metrics.Scale);
                fixedTotal += sizes[i];
            }
            else if (length.IsStar)
            {
                starTotal += length.Value;
            }
        }

        // Second pass: size Auto tracks by their single-span children's intrinsic size in the
        // appropriate direction (width for columns, height for rows).
        for (int i = 0; i < count; i++)
        {
            if (!definitions[i].IsAuto) continue;

            float max = 0f;
            foreach (Widget child in VisibleChildren())
            {
                int origin = horizontal ? child.GridColumn : child.GridRow;
                int span = Math.Max(1, horizontal ? child.GridColumnSpan : child.GridRowSpan);
                // Only single-span children starting in this track size an Auto track; spanning
                // children never widen one.
                if (origin != i || span != 1) continue;
                SizeF natural = child.Measure(horizontal
                    ? new SizeF(float.PositiveInfinity, available)
                    : new SizeF(CrossExtent(child), float.PositiveInfinity));
                max = MathF.Max(max, horizontal ? natural.Width : natural.Height);
            }
            // Auto sizes are rounded up to whole pixels so content is not clipped by a fraction.
            sizes[i] = MathF.Ceiling(max);
            fixedTotal += sizes[i];
        }

        // Third pass: distribute the remainder among Star tracks by weight.
        float starSpace = MathF.Max(0f, available - fixedTotal - spacingTotal);
        // An infinite available extent leaves star tracks at zero, so an unbounded grid
        // shrink-wraps its fixed and auto tracks.
        if (starTotal > 0f && float.IsFinite(starSpace))
        {
            float allocated = 0f;
            // Force-consume any float remainder into the last star track so the grid
            // exactly fills its content space.
            int lastStar = -1;
            for (int i = 0; i < count; i++) if (definitions[i].IsStar) lastStar = i;
            for (int i = 0; i < count; i++)
            {
                if (!definitions[i].IsStar) continue;
                // The last star track takes whatever rounding left over, so star tracks sum
                // exactly to the star space.
                sizes[i] = i == lastStar
                    ? MathF.Max(0f, starSpace - allocated)
                    : MathF.Round(starSpace * (definitions[i].Value / starTotal));
                allocated += sizes[i];
            }
        }

        return sizes;
    }

    private static float Sum(float[] values)
    {
        float total = 0f;
        for (int i = 0; i < values.Length; i++) total += values[i];
        return total;
    }

    protected override void ArrangeCore(RectF content)
    {
        // With no resolved tracks from a prior measure, nothing is arranged.
        if (_rowSizes.Length == 0 || _columnSizes.Length == 0) return;

        // Absolute cell offsets along each axis, applying track spacing after every track.
        var columnStarts = new float[_columnSizes.Length + 1];
        for (int i = 0; i < _columnSizes.Length; i++)
            columnStarts[i + 1] = columnStarts[i] + _columnSizes[i] + ColumnSpacing;

        // Recomputes row offsets if the cached arrays do not match the row sizes.
        if (_rowStarts.Length != _rowSizes.Length) ResolveRowOffsets();

        foreach (Widget child in VisibleChildren())
        {
            int col = Math.Clamp(child.GridColumn, 0, _columnSizes.Length - 1);
            int row = Math.Clamp(child.GridRow, 0, _rowSizes.Length - 1);
            int colSpan = Math.Clamp(child.GridColumnSpan, 1, _columnSizes.Length - col);
            int rowSpan = Math.Clamp(child.GridRowSpan, 1, _rowSizes.Length - row);

            float x = content.Left + columnStarts[col];
            float y = content.Top + _rowStarts[row];
            float w = columnStarts[col + colSpan] - columnStarts[col] - ColumnSpacing;
            float h = RowSpan(row, rowSpan);

            child.Arrange(RectF.FromXYWH(x, y, MathF.Max(0f, w), MathF.Max(0f, h)));
        }
    }
}
