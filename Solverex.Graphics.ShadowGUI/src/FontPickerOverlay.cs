using System;
using System.Collections.Generic;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The drop-down a <see cref="FontPickerField"/> opens: a filter over a list of family names, each
/// drawn in its own face, one family chosen.
///
/// Without a given list, the list is every family the font manager knows.
/// </summary>
public sealed class FontPickerOverlay : WidgetOverlay
{
    public const float MaximumWidthUnits = 320f;
    public const float MaximumHeightUnits = 360f;
    public const float PaddingUnits = 10f;
    public const float SpacingUnits = 8f;

    /// <summary>
    /// Empty means "use the system families", decided again on each open.
    /// </summary>
    private readonly IReadOnlyList<string> _families;
    private FontFamilyList _list;
    private SearchBox _filter;
    private string _initial;
    private bool _previewing;
    private bool _committed;

    public FontPickerOverlay(string initialFamily = null, IEnumerable<string> families = null)
    {
        _initial = initialFamily;
        _families = families is null ? Array.Empty<string>() : new List<string>(families);
        CloseOnClickOutside = true;
    }

    /// <summary>The selected family, or null.</summary>
    public string SelectedFamily => _list?.SelectedFamily;

    /// <summary>Raised while the user browses the list, before they commit.</summary>
    public event Action<string> FontPreviewed;

    /// <summary>
    /// Raised if the list closes without committing a family after the user had browsed it.
    /// </summary>
    public event Action PreviewEnded;

    /// <summary>Raised when the user chooses a family.</summary>
    public event Action<string> FontChosen;

    protected override AccessibleRole OverlayRole => AccessibleRole.Group;

    protected override string OverlayName => "Fonts";

    public override void OnOpen(ShadowContext context)
    {
        // Content is built only on the first open; later opens reuse the list and filter and keep
        // their state.
        if (Content is null)
        {
            var families = _families.Count > 0 ? _families : FontFamilyList.SystemFamilies(context.Fonts);

            _filter = new SearchBox();
            _list = new FontFamilyList(families);
            _list.Weight = 1f;
            _list.SelectionChanged += FontName =>
            {
                // A cleared selection, as when a filter removes the chosen row, is not a preview
                // and does not mark browsing.
                if (FontName is null)
                {
                    return;
                }
                _previewing = true;
                FontPreviewed?.Invoke(FontName);
            };
            _list.FamilyActivated += Choose;
            _filter.QueryChanged += query =>
            {
                var chosen = _list.SelectedFamily;
                // Always filters the full family list, not the current rows, so a shorter query
                // brings names back.
                _list.SetFamilies(FontFamilyList.Filter(families, query));
                if (chosen is not null)
                {
                    // Restores the old choice if it survives the filter; if not, setting it clears
                    // the selection.
                    _list.SelectedFamily = chosen;
                }
            };

            var column = new StackPanel(Orientation.Vertical, 0f)
            {
                SpacingInUnits = SpacingUnits,
                PaddingInUnits = new Thickness(PaddingUnits),
            };
            column.Items.Add(_filter);
            column.Items.Add(_list);
            Content = column;

            if (_initial is not null)
            {
                // Runs after the SelectionChanged handler is attached, so the initial family is
                // previewed and counts as browsing.
                _list.SelectedFamily = _initial;
            }
        }

        // The scale is clamped to at least 0.1 so the maximum size never collapses to zero or goes
        // negative.
        var scale = MathF.Max(0.1f, context.Metrics.Scale);
        MaximumSize = new SizeF(MathF.Round(MaximumWidthUnits * scale), MathF.Round(MaximumHeightUnits * scale));
        base.OnOpen(context);
        FocusControl(_filter, context);
    }

    /// <summary>Choose a family and close.</summary>
    public void Choose(string family)
    {
        // Flags are set before the event and Close, so OnClose sees a commit and does not raise
        // PreviewEnded.
        _committed = true;
        _previewing = false;
        FontChosen?.Invoke(family);
        Close();
    }

    public override void OnClose(ShadowContext context)
    {
        // Only a browse that was never committed ends the preview; just opening and closing raises
        // nothing.
        if (_previewing && !_committed)
        {
            PreviewEnded?.Invoke();
        }
        _previewing = false;
        base.OnClose(context);
    }
}
