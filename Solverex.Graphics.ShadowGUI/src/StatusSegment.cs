using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One piece of content in a <see cref="StatusBar"/>: optional icon plus caption text,
/// optionally clickable.
/// </summary>
/// <remarks>
/// <para>
/// <b>The collapse-and-shrink contract.</b> A segment is the unit of width negotiation.
/// It declares its two widths independently, because they mean different things:
/// </para>
/// <list type="bullet">
///   <item>
///     <description>
///     <b><c>MinimumWidthInUnits</c>, the reserve.</b> How narrow it may get when shrunk.
///     Zero means the segment has nothing it is unwilling to give.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b><c>NaturalWidth</c>, the want.</b> What the text and icon actually need, derived
///     from the font, and never less than the reserve.
///     </description>
///   </item>
/// </list>
/// <para>
/// The owning strip decides whether a segment is shrunk (drawn at its reserve, with the
/// text ellipsized) or collapsed (folded away entirely).
/// </para>
/// </remarks>
public class StatusSegment : Widget
{
    private string _text = string.Empty;
    private Icon _icon;
    private float _minimumUnits;
    private bool _collapsed;
    private bool _shrunk;

    public StatusSegment(string id = "", string text = "", Icon icon = Icon.None)
    {
        Id = id;
        if (id.Length > 0) Name = "status." + id;
        _text = text ?? string.Empty;
        // Set directly rather than through the property, so construction triggers no measure
        // invalidation.
        _icon = icon; // direct: there is nothing resolved here yet to invalidate
        VerticalAlignment = VerticalAlignment.Stretch;
    }

    /// <summary>Stable identifier, for commands and tests.</summary>
    public string Id { get; }

    public string Text
    {
        get => _text;
        set
        {
            string resolved = value ?? string.Empty;
            // Null and empty are the same text here, so assigning null to an empty segment does
            // nothing.
            if (_text == resolved) return;
            _text = resolved;
            InvalidateMeasure();
        }
    }

    public Icon Icon
    {
        get => _icon;
        set
        {
            if (_icon == value) return;
            _icon = value;
            InvalidateMeasure();
        }
    }

    /// <summary>The reserve, in design units: how narrow this may get at most.</summary>
    public float MinimumWidthInUnits
    {
        get => _minimumUnits;
        set
        {
            // Equals rather than == so that assigning NaN over NaN counts as no change instead of
            // invalidating every time.
            if (_minimumUnits.Equals(value)) return;
            _minimumUnits = value;
            // Only this segment's own size is invalidated; the reserve feeds MinimumWidth and the
            // floor inside NaturalWidth.
            InvalidateOwnSize();
        }
    }

    public int Priority { get; set; }

    /// <summary>Optional click action. A segment with an action is a button.</summary>
    public Action? Click { get; set; }

    /// <summary>Overrides the accessible name. Needed where the visible text is an opaque
    /// number, e.g. notifications showing <c>"3"</c> → “3 notifications”.</summary>
    public string? Description { get; set; }

    protected override AccessibleRole DefaultRole =>
        Click is null ? AccessibleRole.Label : AccessibleRole.Button;

    /// <summary>
    /// Description wins over the visible text; an empty caption yields no name at all rather than
    /// an empty one.
    /// </summary>
    protected override string? DefaultAccessibleName => Description ?? (_text.Length > 0 ? _text : null);

    /// <summary>
    /// With a Description the visible text moves into the value, so "3" is still announced after "3
    /// notifications".
    /// </summary>
    protected override string? DefaultAccessibleValue => Description is null ? null : _text;

    public override bool IsInteractive => Click is not null;

    /// <summary>A clickable segment is focusable; a passive one must not be, or Tab would
    /// land on invisible content.</summary>
    public override bool IsFocusable => Click is not null;

    /// <summary>A clickable segment draws a focus ring that <c>NaturalWidth</c> does not
    /// cover, so it claims the overhang. Passive segments claim nothing.</summary>
    public override float VisualOverflow => Click is null
        ? 0f
        : Metrics.FocusWidth + 4f;

    // The collapse/shrink decision is the strip's to make (it is the one that knows how
    // much room the other segments need), so these are settable by the strip and not by
    // design code.
    internal void SetCollapsed(bool value)
    {
        if (_collapsed == value) return;
        _collapsed = value;
        // Folding away and dirtying both measure and arrange go together, so the strip re-lays out
        // the neighbours that take the freed room.
        SetFoldedAway(value);
        MeasureDirty = true;
        ArrangeDirty = true;
    }

    public bool IsCollapsed => _collapsed;

    internal void SetShrunk(bool value)
    {
        if (_shrunk == value) return;
        _shrunk = value;
        MeasureDirty = true;
        ArrangeDirty = true;
    }

    public bool IsShrunk => _shrunk;

    /// <summary>The reserve, resolved to pixels.</summary>
    public float MinimumWidth => _minimumUnits * Metrics.Scale;

    /// <summary>The want: the full text plus the accompanying icon, derived from the font.</summary>
    public float NaturalWidth
    {
        get
        {
            Font font = Fonts.Get(TextScale.Caption);
            float width = Fonts.MeasureWidth(_text, font);
            if (_icon != Icon.None) width += Metrics.IconSize + Metrics.GapSmall;
            width += Metrics.GapSmall * 2f; // horizontal padding
            // The want is floored at the reserve. For example, text 40 plus padding 8 at a reserve
            // of 60 units and scale 1 gives 60, not 48.
            return MathF.Max(width, _minimumUnits * Metrics.Scale);
        }
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        if (_collapsed) return SizeF.Empty;
        // Because NaturalWidth is never below MinimumWidth, the Min always yields the reserve when
        // shrunk.
        float width = _shrunk ? MathF.Min(NaturalWidth, MinimumWidth) : NaturalWidth;
        return new SizeF(width, Metrics.RowHeight);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        // A collapsed segment measures to zero, but the check stays in case stale bounds remain
        // from before it folded.
        if (_collapsed || Bounds.IsEmpty) return;
        RectF content = Bounds.Deflate(painter.Metrics.GapSmall, 0f);

        CornerRadius radius = new(painter.Metrics.RadiusSmall);
        // The hover fill is only drawn for clickable segments, but the focus ring is drawn for any
        // focused segment.
        if (Click is not null && (IsHovered || IsFocused))
        {
            painter.FillRoundRect(Bounds, radius, painter.Colors.Hover);
        }
        if (IsFocused) painter.DrawFocusRing(Bounds, radius);

        ColorElement tone = IsEffectivelyEnabled ? painter.Colors.TextMuted : painter.Colors.DisabledText;
        if (_icon != Icon.None)
        {
            float side = painter.Metrics.IconSize;
            RectF iconBounds = RectF.FromXYWH(content.Left, content.MidY - side * 0.5f, side, side);
            painter.DrawIcon(_icon, iconBounds, tone);
            content = RectF.FromLTRB(
                iconBounds.Right + painter.Metrics.GapSmall, content.Top, content.Right, content.Bottom);
        }

        // Shrink by ellipsis, never by clipping.
        painter.DrawText(_text, content, painter.Fonts.Get(TextScale.Caption), tone, HorizontalAlignment.Left);
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        // Fires only when the release lands inside the segment, so a press that is dragged off
        // cancels.
        if (inside && button == PointerButton.Left) Click?.Invoke();
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (Click is null) return;
        // Only bare Enter or Space activates; modified chords fall through to other handlers.
        if (!key.IsBare(ShadowKey.Enter) && !key.IsBare(ShadowKey.Space)) return;
        // The key is consumed before the action runs, so the keystroke does not also reach an
        // ancestor.
        context.Input.Consume(key.Key);
        Click();
    }
}
