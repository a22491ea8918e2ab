using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One tile in an image-led browse grid — a template, a recent file, an inventory entry,
/// an effect. The thumbnail dominates; the caption band sits beneath.
/// </summary>
/// <remarks>
/// <para>
/// The caption band holds a single-line title, an optional detail line, and an optional
/// caption with a right-aligned badge pill.
/// </para>
/// </remarks>
public class Tile : Control
{
    private string _title = string.Empty;
    private string? _detail;
    private string? _caption;
    private string? _badge;
    private PixelImage? _thumbnail;
    private bool _pinned;
    private bool _unavailable;
    private bool _selected;

    /// <summary>Glyph drawn in the thumbnail area when there is no thumbnail to show.</summary>
    public Icon PlaceholderIcon { get; set; } = Icon.File;

    /// <summary>Height of the clipped thumbnail, in design units.</summary>
    public float ThumbnailHeightInUnits { get; set; } = 104f;

    public Tile(string title = "", string? detail = null, string? caption = null)
    {
        Title = title;
        Detail = detail;
        Caption = caption;
        WidthInUnits = 196f;
        HeightInUnits = 188f;
    }

    public string Title
    {
        get => _title;
        set
        {
            string resolved = value ?? string.Empty;
            if (_title == resolved) return;
            _title = resolved;
            InvalidateVisual();
        }
    }

    /// <summary>Format + dimensions, on one line: <c>"PPTX Template · 13×7.5in"</c>.</summary>
    public string? Detail
    {
        get => _detail;
        set
        {
            if (_detail == value) return;
            _detail = value;
            InvalidateVisual();
        }
    }

    /// <summary>Relative time or provenance: <c>"2 hours ago"</c>, <c>"open source"</c>.</summary>
    public string? Caption
    {
        get => _caption;
        set
        {
            if (_caption == value) return;
            _caption = value;
            InvalidateVisual();
        }
    }

    /// <summary>Right-aligned on the caption band: dimensions for a thumbnail, version for
    /// an effect. Kept to a few characters — it is a stamp, not a sentence.</summary>
    public string? Badge
    {
        get => _badge;
        set
        {
            if (_badge == value) return;
            _badge = value;
            InvalidateVisual();
        }
    }

    /// <summary>Pill colour behind <see cref="Badge"/>. <see langword="null"/> uses
    /// <c>Primary</c>.</summary>
    public ColorElement? BadgeColor { get; set; }

    /// <summary>Raster thumbnail, drawn contained and clipped to the thumbnail's rounded
    /// corners.</summary>
    public PixelImage? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // There is no equality check, so assigning the same image still repaints; an image
            // whose pixels changed in place can be refreshed this way.
            _thumbnail = value;
            InvalidateVisual();
        }
    }

    /// <summary>Draws over the clipped thumbnail rect instead of a raster — for content that
    /// is geometry rather than pixels. Fires inside the clip, so nothing needs to know the
    /// rect.</summary>
    public Action<ShadowPainter, RectF>? ThumbnailPainter { get; set; }

    /// <summary>Roster membership, rendered as the pin badge. A property rather than two
    /// subclasses, so composing the roster never changes the tile's type.</summary>
    public bool IsPinned
    {
        get => _pinned;
        set
        {
            if (_pinned == value) return;
            _pinned = value;
            InvalidateVisual();
        }
    }

    /// <summary>The entry's file has been checked and is gone. The tile stays usable but
    /// says so: dimmed thumbnail with a question-mark glyph, dimmed title and badge, and an
    /// accessible value of "not found".</summary>
    public bool IsUnavailable
    {
        get => _unavailable;
        set
        {
            if (_unavailable == value) return;
            _unavailable = value;
            InvalidateVisual();
        }
    }

    /// <summary>The cursor is on this entry (roster navigation). Tinted like a selected
    /// catalogue tile; distinct from focus, which the caller may keep on a sibling.</summary>
    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            InvalidateVisual();
        }
    }

    protected override AccessibleRole DefaultRole => AccessibleRole.ListItem;

    protected override string? DefaultAccessibleName => _title.Length > 0 ? _title : null;

    protected override string? DefaultAccessibleValue
    {
        get
        {
            string unavailable = _unavailable ? "not found" : string.Empty;
            // Empty parts are dropped so there is no stray separator. For example, a detail and
            // "not found" with no caption give "detail, not found".
            string joined = string.Join(", ", new[] { _detail ?? string.Empty, _caption ?? string.Empty, unavailable }
                .Where(part => part.Length > 0));
            return joined.Length > 0 ? joined : null;
        }
    }

    public override AccessibleState AccessibleState =>
        base.AccessibleState | (_selected ? AccessibleState.Selected : AccessibleState.None);

    public override float VisualOverflow
    {
        get
        {
            // Selection/hover raise a shadow beyond the cell.
            ShadowSpec shadow = Metrics.ShadowCard;
            // The overflow covers blur on both sides plus the vertical offset and a 4-pixel
            // margin. For example, blur 8 and offset 2 give 22.
            return MathF.Max(base.VisualOverflow, shadow.Blur * 2f + MathF.Abs(shadow.OffsetY) + 4f);
        }
    }

    protected override SizeF MeasureCore(SizeF available) =>
        // The requested size, verbatim: a grid places cells, it does not negotiate with them.
        new(MathF.Round(196f * Metrics.Scale), MathF.Round(188f * Metrics.Scale));

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette palette = painter.Colors;
        Metrics metrics = painter.Metrics;
        float scale = metrics.Scale;
        RectF outer = Bounds;
        CornerRadius radius = new(metrics.Radius);

        // The ring is inset half a device pixel so the stroke sits on the edge instead of
        // straddling it.
        RectF ring = outer.Deflate(0.5f / scale);

        if (IsHovered || IsFocused || _selected)
        {
            // The shadow is drawn first so the card fill covers it everywhere except the overhang.
            painter.DrawShadow(outer, radius, metrics.ShadowCard);
        }

        painter.FillRoundRect(ring, radius, _selected ? palette.PrimarySoft : palette.Surface);
        painter.StrokeRoundRect(ring, radius, _selected ? palette.Primary : IsFocused ? palette.FocusRing : palette.Border);
        if (IsFocused) painter.DrawFocusRing(outer, radius);

        // ---- thumbnail band (clipped to rounded corners) ------------------------
        float inset = MathF.Round(10f * scale);
        // Height is rounded to whole pixels so the clip and border edges land on device pixels.
        float thumbHeight = MathF.Round(ThumbnailHeightInUnits * scale);
        RectF thumb = RectF.FromXYWH(outer.Left + inset, outer.Top + inset, outer.Width - inset * 2f, thumbHeight);
        CornerRadius thumbClip = new(metrics.RadiusSmall);
        painter.PushClip(thumb, thumbClip);
        // A custom painter takes precedence over the raster. An unavailable tile skips both and
        // shows the question glyph instead.
        if (ThumbnailPainter is not null && !_unavailable)
        {
            ThumbnailPainter(painter, thumb);
        }
        else if (_thumbnail is not null && !_unavailable)
        {
            painter.DrawImageContained(_thumbnail, thumb, 1f);
        }
        else
        {
            painter.FillRect(thumb, palette.SurfaceSunken);
            painter.DrawIcon(_unavailable ? Icon.Question : PlaceholderIcon,
                RectExtensions.CenteredSquare(thumb, MathF.Round(28f * scale)), palette.TextFaint, metrics.IconStroke);
        }
        painter.PopClip();
        // Drawn after the clip is released so the border is not clipped away.
        painter.StrokeRoundRect(thumb, thumbClip, palette.Border);
        if (_unavailable)
        {
            // The dimming veil is drawn after the border, so the border is dimmed too.
            painter.FillRoundRect(thumb, thumbClip, palette.SurfaceMuted.Fade(0.72f));
        }

        // Pin badge, top-right over the thumbnail.
        if (_pinned)
        {
            float badge = MathF.Round(16f * scale);
            RectF pin = RectF.FromXYWH(outer.Right - inset - badge, outer.Top + inset + MathF.Round(2f * scale), badge, badge);
            // The backing disc's radius is 0.58 of the badge, slightly wider than the icon's
            // half-width, so the pin reads against any thumbnail.
            painter.FillCircle(pin.Center, badge * 0.58f, palette.Surface);
            painter.DrawIcon(Icon.Pin, pin, palette.Primary);
        }

        // ---- caption band ---------------------------------------------------
        ColorElement titleTone = _unavailable ? palette.DisabledText : palette.TextSecondary;
        float titleHeight = MathF.Round(18f * scale);
        RectF titleRect = RectF.FromLTRB(
            outer.Left + inset, thumb.Bottom + MathF.Round(8f * scale),
            outer.Right - inset, thumb.Bottom + MathF.Round(8f * scale) + titleHeight);
        painter.DrawText(_title, titleRect, painter.Fonts.Get(TextScale.Body, FontWeight.SemiBold), titleTone);

        float lineHeight = MathF.Round(15f * scale);
        RectF detailRect = RectF.FromLTRB(titleRect.Left, titleRect.Bottom, outer.Right - inset, titleRect.Bottom + lineHeight);
        // The detail is hidden on an unavailable tile, while the caption below is still drawn.
        if (_detail is { Length: > 0 } && !_unavailable)
        {
            painter.DrawText(_detail, detailRect, painter.Fonts.Get(TextScale.Caption), palette.TextMuted);
        }

        RectF captionRect = RectF.FromLTRB(titleRect.Left, detailRect.Bottom, outer.Right - inset, outer.Bottom - MathF.Round(inset * 0.5f));
        if (_badge is { Length: > 0 } badgeText)
        {
            // The badge font never falls below 7, so small scales stay legible. For example, scale
            // 0.7 gives round(6.3) = 6, which is raised to 7.
            Font badgeFont = painter.Fonts.Get(MathF.Max(7f, MathF.Round(9f * scale)), FontWeight.Bold, FontRole.Ui);
            float width = painter.Fonts.MeasureWidth(badgeText, badgeFont) + MathF.Round(10f * scale);
            float height = MathF.Round(15f * scale);
            // Right-aligned and vertically centred on the caption line.
            RectF pill = RectF.FromXYWH(
                captionRect.Right - width, captionRect.MidY - height * 0.5f, width, height);
            painter.FillRoundRect(pill, new CornerRadius(MathF.Round(3f * scale)), _unavailable ? palette.Disabled : BadgeColor ?? palette.Primary);
            painter.DrawText(badgeText, pill, badgeFont,
                _unavailable ? palette.DisabledText : palette.OnPrimary, HorizontalAlignment.Center);
            // The caption is narrowed to end 6 units short of the pill, so long captions ellipsize
            // instead of running under the badge.
            captionRect = RectF.FromLTRB(captionRect.Left, captionRect.Top, pill.Left - MathF.Round(6f * scale), captionRect.Bottom);
        }
        if (_caption is { Length: > 0 })
        {
            painter.DrawText(_caption, captionRect, painter.Fonts.Get(TextScale.Caption), palette.TextFaint);
        }
    }
}
