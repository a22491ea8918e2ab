using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Single-child container with a rounded border and a title notched into
/// its top edge.
/// </summary>
public class GroupBox : Decorator
{
    /// <summary>
    /// Remembers the last padding this box set, so a caller-set value can be told apart.
    /// </summary>
    private Thickness _themePadding;

    protected override AccessibleRole DefaultRole => AccessibleRole.Group;
    protected override string? DefaultAccessibleName => Title.Length > 0 ? Title : null;

    public GroupBox(string title = "", Widget? child = null) : base(child)
    {
        Title = title;
        Padding = _themePadding = PaddingFor(Metrics);
    }

    public string Title { get; set; }
    public CornerRadius CornerRadius { get; set; } = new(6);

    // Padding the box itself chose tracks the theme; an explicit caller
    // setting is left alone.
    private static Thickness PaddingFor(Metrics metrics) =>
        new(metrics.PaddingX,
            metrics.PaddingX + metrics.GapSmall + Round(2 * metrics.Scale),
            metrics.PaddingX, metrics.PaddingX);

    protected override void OnThemeChanged(Theme theme)
    {
        base.OnThemeChanged(theme);
        // Padding that differs from the theme value is treated as set by the caller and kept.
        if (Padding != _themePadding) return; // caller-configured: leave it
        Padding = _themePadding = PaddingFor(theme.Metrics);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        var palette = painter.Colors;
        painter.StrokeRoundRect(Bounds, CornerRadius, palette.Border, painter.Metrics.BorderWidth);
        if (Title.Length == 0) return;
        // Header band notched out of the top border.
        var font = painter.Fonts.Get(TextScale.Caption, FontWeight.SemiBold);
        float scale = painter.Metrics.Scale;
        float titleWidth = painter.Fonts.MeasureWidth(Title, font) + Round(8 * scale);
        float height = Round(14 * scale);
        // The band is centered on the top border, half above it, starting 10 scaled units from the
        // left edge.
        var header = RectF.FromXYWH(Bounds.Left + Round(10 * scale), Bounds.Top - Round(height * 0.5f), titleWidth, height);
        // Filling with the app background hides the border under the caption, forming the notch.
        painter.FillRect(header, palette.AppBackground);
        painter.DrawText(Title, header, font, palette.TextMuted, HorizontalAlignment.Center, VerticalAlignment.Middle, 0, ellipsize: true);
    }
}
