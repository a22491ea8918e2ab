using System;
using System.Collections.Generic;
using System.Linq;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A vertical list of font family names, each drawn in that family so one can be chosen by sight.
///
/// The list is a <see cref="ListView{TItem}"/> with its own painter, because what makes a font
/// list usable is each name shown in itself, which the generic label row cannot do.
/// </summary>
public class FontFamilyList : Widget
{
    private readonly Widget[] _children;
    private readonly ListView<string> _list = new();
    private readonly Dictionary<string, Typeface> _faces = new();
    /// <summary>
    /// Starts at -1 so the first lookup always clears the cache and records the font manager's
    /// current generation.
    /// </summary>
    private int _fontGeneration = -1;

    /// <summary>Text drawn after each family name, in that family; empty draws nothing.</summary>
    public string SampleText { get; set; } = "AaBbGg";

    /// <summary>Draw <see cref="SampleText"/> after each family name.</summary>
    public bool ShowSample { get; set; } = true;

    /// <summary>Raised when the selection changes, with the chosen family or null.</summary>
    public event Action<string> SelectionChanged;

    /// <summary>Raised when a family is activated, with that family.</summary>
    public event Action<string> FamilyActivated;

    public FontFamilyList(IEnumerable<string> families = null)
    {
        _list.SelectionMode = SelectionMode.Single;
        _list.RowPainter = DrawRow;
        // Reports the family, not the index the inner list passes, so subscribers get null when
        // nothing is selected.
        _list.SelectionChanged += _ => SelectionChanged?.Invoke(SelectedFamily);
        _list.ItemActivated += family => FamilyActivated?.Invoke(family);
        _children = new Widget[] { _list };
        Adopt(_list);

        if (families is not null)
        {
            SetFamilies(families);
        }
    }

    /// <summary>Every family name, in the order shown.</summary>
    public IReadOnlyList<string> Families => (IReadOnlyList<string>)_list.Items;

    /// <summary>The chosen family, or null.</summary>
    public string SelectedFamily
    {
        get => _list.SelectedItem;
        set
        {
            // Lookup is ordinal and case-insensitive, so "arial" selects "Arial"; an unknown name
            // becomes -1 and clears the selection.
            var index = value is null ? -1 : IndexOf(value);
            // Skips the write when nothing would change, so SelectionChanged is not raised again
            // for the same row.
            if (_list.SelectedIndex == index)
            {
                return;
            }
            _list.SelectedIndex = index;
        }
    }

    protected override AccessibleRole DefaultRole => AccessibleRole.List;

    protected override string DefaultAccessibleValue => SelectedFamily;

    public override IReadOnlyList<Widget> Children => _children;

    protected override bool IsLayoutBoundary => true;

    /// <summary>Replace the shown families.</summary>
    public void SetFamilies(IEnumerable<string> families)
    {
        ArgumentNullException.ThrowIfNull(families);
        // Cached faces are keyed by name and are dropped along with the old list.
        _faces.Clear();
        _list.SetItems(families);
    }

    /// <summary>
    /// The families known to the font manager, sorted case-insensitively.
    /// </summary>
    public static IReadOnlyList<string> SystemFamilies(FontStack fonts)
    {
        ArgumentNullException.ThrowIfNull(fonts);
        // Indexing has to finish before the names are read, or the list may come back short.
        fonts.Manager.EnsureSystemFontsIndexed();
        var result = new List<string>();
        result.AddRange(fonts.Manager.GetFamilyNames()
            .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase));
        return result;
    }

    /// <summary>
    /// Families whose name contains <paramref name="query"/>, case-insensitively.
    /// </summary>
    public static IEnumerable<string> Filter(IEnumerable<string> families, string query)
    {
        // An empty query returns the input itself rather than a filtered copy. A null query throws
        // here.
        if (query.Length == 0)
        {
            return families;
        }
        return families.Where(f => f.Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    private int IndexOf(string family)
    {
        for (var i = 0; i < _list.Items.Count; i++)
        {
            if (string.Equals(_list.Items[i], family, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        // Measured only to update the child's layout state; the size returned ignores its result.
        _list.Measure(available);
        var scale = Metrics.Scale;
        // With unbounded space it falls back to 260 by 280 units; at scale 1.5 that is 390 by 420.
        return new SizeF(
            float.IsFinite(available.Width) ? available.Width : 260f * scale,
            float.IsFinite(available.Height) ? available.Height : 280f * scale);
    }

    protected override void ArrangeCore(RectF content) => _list.Arrange(content);

    // ---- Rows -------------------------------------------------------------

    private Typeface FaceFor(string family)
    {
        // A new font generation means installed fonts changed, so every cached face may be stale.
        if (_fontGeneration != Fonts.Generation)
        {
            _fontGeneration = Fonts.Generation;
            _faces.Clear();
        }
        if (_faces.TryGetValue(family, out var face))
        {
            return face;
        }
        try
        {
            // A failed match is cached as null too, so a missing family is looked up once per
            // generation, not on every repaint.
            face = Fonts.Manager.MatchFamily(family, new FontStyle(FontWeight.Normal, FontWidth.Normal, FontSlant.Upright));
        }
        catch (Exception)
        {
            face = null;
        }
        _faces[family] = face;
        return face;
    }

    private void DrawRow(ShadowPainter painter, RectF row, string family, RowState state)
    {
        var palette = painter.Colors;
        if (state.IsSelected)
        {
            painter.FillRect(row, palette.PrimarySoft);
        }
        else if (state.IsHovered)
        {
            painter.FillRect(row, palette.Hover);
        }

        var fontSize = painter.Fonts.SizeFor(TextScale.Body);
        var typeface = FaceFor(family);
        // With no face the row is drawn in the body font, so the name stays readable.
        var font = typeface is not null
            ? new Font(typeface, fontSize) { EnableKerning = true, SubpixelPositioning = false }
            : painter.Fonts.Get(TextScale.Body);
        var color = state.IsEnabled ? palette.Text : palette.DisabledText;

        var area = row.Deflate(painter.Metrics.PaddingX * 0.5f, 0f);
        if (ShowSample && SampleText.Length > 0)
        {
            // The sample is right-aligned and measured first, and the name gets only what is left,
            // less a gap.
            var sampleWidth = painter.Fonts.MeasureWidth(SampleText, font);
            painter.DrawText(SampleText,
                RectF.FromLTRB(area.Right - sampleWidth, area.Top, area.Right, area.Bottom),
                font, palette.TextMuted, ShadowGUI.HorizontalAlignment.Right, ShadowGUI.VerticalAlignment.Middle,
                ellipsize: true);
            area = RectF.FromLTRB(area.Left, area.Top, area.Right - sampleWidth - painter.Metrics.Gap, area.Bottom);
        }
        painter.DrawText(family, area, font, color, ShadowGUI.HorizontalAlignment.Left, ShadowGUI.VerticalAlignment.Middle,
            ellipsize: true);
    }
}
