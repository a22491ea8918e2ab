using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A font family, shown by example: the current family name, drawn in that family, with a chevron
/// opening a list whose rows are each drawn in their own family. The value is the bare family name.
///
/// While the list is open, <see cref="FamilyChanged"/> fires as the selection moves; closing
/// without choosing reverts to the family shown before, and <see cref="FamilyCommitted"/> fires
/// when the list closes.
/// </summary>
public sealed class FontPickerField : Widget
{
    private string _family;
    private FontPickerOverlay _open;
    private string _revertTo;

    /// <summary>Family names offered in the list. When empty, the system's families are
    /// offered.</summary>
    public IReadOnlyList<string> Families { get; set; } = Array.Empty<string>();

    public FontPickerField(string family = "")
    {
        _family = family ?? string.Empty;
        Cursor = CursorKind.Hand;
        VerticalAlignment = ShadowGUI.VerticalAlignment.Middle;
    }

    /// <summary>The family's name, or empty for "use the fallback stack".</summary>
    public string Family
    {
        get => _family;
        set
        {
            var normalized = value ?? string.Empty;
            // Setting the same family again raises no event and does not trigger a new layout.
            if (_family == normalized)
            {
                return;
            }
            _family = normalized;
            InvalidateMeasure();
            FamilyChanged?.Invoke(normalized);
        }
    }

    /// <summary>Fires when the shown family changes — including while browsing.</summary>
    public event Action<string> FamilyChanged;

    /// <summary>
    /// Fires when the list closes: with the chosen family, or — when escaped — with what it showed
    /// before.
    /// </summary>
    public event Action<string> FamilyCommitted;

    protected override AccessibleRole DefaultRole => AccessibleRole.ComboBox;

    /// <summary>
    /// An empty family has no accessible value, rather than an empty string.
    /// </summary>
    protected override string DefaultAccessibleValue => _family.Length > 0 ? _family : null;

    public override AccessibleState AccessibleState =>
        base.AccessibleState | (_open is not null ? AccessibleState.Expanded : AccessibleState.None);

    public override bool IsInteractive => true;

    public override bool IsFocusable => true;

    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    protected override SizeF MeasureCore(SizeF available)
    {
        // The width follows the shown name, or "Font" when empty, plus padding on both sides, the
        // chevron icon and a small gap.
        var width = MathF.Ceiling(Fonts.MeasureWidth(_family.Length > 0 ? _family : "Font",
            Fonts.Get(TextScale.Body)) + Metrics.PaddingX * 2f + Metrics.IconSize + Metrics.GapSmall);
        return new SizeF(width, Metrics.ControlHeight);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        var palette = painter.Colors;
        var metrics = painter.Metrics;
        var radius = new CornerRadius(metrics.RadiusSmall);
        var enabled = IsEffectivelyEnabled;

        painter.FillRoundRect(Bounds, radius, enabled ? palette.Surface : palette.Disabled);
        painter.StrokeRoundRect(Bounds, radius, IsHovered && enabled ? palette.BorderStrong : palette.Border, metrics.BorderWidth);

        var text = Bounds.Deflate(metrics.PaddingX * 0.5f, 0f);
        var icon = MathF.Round(metrics.IconSize * 0.75f);
        painter.DrawIcon(Icon.ChevronDown,
            RectF.FromXYWH(text.Right - icon, text.MidY - icon * 0.5f, icon, icon),
            enabled ? palette.TextMuted : palette.DisabledText);

        // Drawn in the chosen family, or in the fallback stack when there is none.
        var regularStyle = new FontStyle(FontWeight.Normal, FontWidth.Normal, FontSlant.Upright);
        var font = painter.Fonts.Get(TextScale.Body);
        if (_family.Length > 0)
        {
            try
            {
                // Matched on every paint, uncached; a failed match keeps the body font set above.
                var face = painter.Fonts.Manager.MatchFamily(_family, regularStyle);
                font = new Font(face, painter.Fonts.SizeFor(TextScale.Body));
            }
            catch (Exception)
            {
                // The shown family is not installed; the stack draws.
            }
        }
        painter.DrawText(_family.Length > 0 ? _family : Strings["shadow.control.dropdownPlaceholder"],
            RectF.FromLTRB(text.Left, text.Top, text.Right - icon - metrics.GapSmall, text.Bottom),
            font, enabled ? palette.Text : palette.DisabledText,
            ShadowGUI.HorizontalAlignment.Left, ShadowGUI.VerticalAlignment.Middle,
            ellipsize: true);

        if (IsFocused)
        {
            painter.DrawFocusRing(Bounds, radius);
        }
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }
        // A second click on an open field closes the list rather than reopening it.
        if (_open is not null)
        {
            _open.Close();
            return;
        }
        Open(context);
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (key.Key is not (ShadowKey.Enter or ShadowKey.Space or ShadowKey.Down))
        {
            return;
        }
        // Enter, Space and Down are consumed even when Open returns early, such as when already
        // open or disabled.
        context.Input.Consume(key.Key);
        Open(context);
    }

    public void Open(ShadowContext context)
    {
        if (_open is not null || !IsEffectivelyEnabled)
        {
            return;
        }
        // Saved before previews start changing Family, so an escape restores the value shown
        // before opening.
        _revertTo = _family;
        // Families are passed on only when set; null lets the overlay offer the system families.
        _open = new FontPickerOverlay(_family, Families.Count > 0 ? Families : null)
        {
            Anchor = SurfaceBounds,
            Placement = PopupPlacement.Below,
        };
        _open.FontPreviewed += family =>
        {
            // Setting Family here raises FamilyChanged on every move through the list.
            Family = family;
        };
        _open.PreviewEnded += () =>
        {
            if (_revertTo is not null)
            {
                Family = _revertTo;
            }
        };
        _open.FontChosen += family => Family = family;
        _open.Closed += () =>
        {
            _open = null;
            _revertTo = null;
            // Runs on every close, chosen or escaped; by now Family holds either the choice or the
            // restored value.
            FamilyCommitted?.Invoke(_family);
            InvalidateVisual();
        };
        context.OpenOverlay(_open);
        InvalidateVisual();
    }
}
