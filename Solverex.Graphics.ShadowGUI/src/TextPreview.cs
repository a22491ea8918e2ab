/*
 * Paints one line of sample text inside a muted rounded box. It uses the named family at the
 * requested weight and slant when the font manager can match it, and the fallback stack otherwise.
 * The horizontal position comes from Alignment and the measured width. The highlight, underline
 * and strike lines are placed from a baseline worked out from the pixel size, not from font
 * metrics. The accessible value lists the same settings as comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A single line of sample text drawn at a given size, face and decoration, so a text setting can
/// be judged by how it looks rather than by its number.
/// </summary>
public sealed class TextPreview : Widget
{
    /// <summary>The sample drawn.</summary>
    public string Sample { get; set; } = "The quick brown fox jumps over 123";

    /// <summary>The family to draw in, or empty for the fallback stack.</summary>
    public string FontFamily { get; set; } = string.Empty;

    /// <summary>Points, as the font settings are.</summary>
    public float FontSize { get; set; } = 12f;

    public bool Bold { get; set; }

    public bool Italic { get; set; }

    public bool Underline { get; set; }

    public bool Strikethrough { get; set; }

    /// <summary>A behind-the-text colour, or null for none.</summary>
    public ColorElement? Highlight { get; set; }

    /// <summary>The text colour, or null for the palette's.</summary>
    public ColorElement? TextColor { get; set; }

    public ParagraphAlign Alignment { get; set; } = ParagraphAlign.Center;

    protected override string DefaultAccessibleValue
    {
        get
        {
            // Builds text such as "Serif, 10.5pt, italic, underlined". The family appears only
            // when it is non-empty, and the size always appears, with at most two decimals in the
            // current culture.
            var attributes = new List<string>();
            if (FontFamily.Length > 0)
            {
                attributes.Add(FontFamily);
            }
            attributes.Add($"{FontSize.ToString("0.##", CultureInfo.CurrentCulture)}pt");
            if (Bold)
            {
                attributes.Add("bold");
            }
            if (Italic)
            {
                attributes.Add("italic");
            }
            if (Underline)
            {
                attributes.Add("underlined");
            }
            if (Strikethrough)
            {
                attributes.Add("struck through");
            }
            return string.Join(", ", attributes);
        }
    }

    /// <summary>
    /// Takes the full available width, or 400 when the width is unbounded. The height is fixed at
    /// 74 scaled units, so the box does not grow with FontSize.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available) =>
        new(float.IsFinite(available.Width) ? available.Width : 400f, MathF.Round(74f * Metrics.Scale));

    protected override void DrawCore(ShadowPainter painter)
    {
        var palette = painter.Colors;
        var radius = new CornerRadius(painter.Metrics.RadiusSmall);
        painter.FillRoundRect(Bounds, radius, palette.SurfaceMuted);
        painter.StrokeRoundRect(Bounds, radius, palette.Border, painter.Metrics.BorderWidth);

        // Converts points to pixels by the scale and clamps the result to at least 6; for example,
        // 3pt at scale 1 draws at 6 pixels.
        var pixels = MathF.Max(6f, FontSize * painter.Metrics.Scale);
        Typeface face = null;
        if (FontFamily.Length > 0)
        {
            try
            {
                var weight = Bold ? FontWeight.Bold : FontWeight.Normal;
                var slant = Italic ? FontSlant.Italic : FontSlant.Upright;
                face = painter.Fonts.Manager.MatchFamily(FontFamily, new FontStyle(weight, FontWidth.Normal, slant));
            }
            catch (Exception)
            {
                // Family not installed — the stack draws instead.
            }
        }
        // When the family is empty or the match threw, the stack supplies a font with the same
        // bold and italic choice.
        var font = face is not null
            ? new Font(face, pixels)
            : painter.Fonts.Get(pixels, Bold ? FontWeight.Bold : FontWeight.Normal, FontRole.Ui, Italic ? FontSlant.Italic : FontSlant.Upright);

        var area = Bounds.Deflate(12f * painter.Metrics.Scale, 8f * painter.Metrics.Scale);
        var width = painter.Fonts.MeasureWidth(Sample, font);
        float left;
        // Center is the default. A width of 100 in an area spanning 20 to 320 gives left = 170 -
        // 50 = 120.
        switch (Alignment)
        {
            case ParagraphAlign.Left:
                left = area.Left;
                break;
            case ParagraphAlign.Right:
                left = area.Right - width;
                break;
            default:
                left = area.MidX - width * 0.5f;
                break;
        }
        // The baseline sits 0.34 of the pixel size below the middle, so 6.8 below at 20 pixels.
        var baseline = area.MidY + pixels * 0.34f;

        // Only a highlight with non-zero alpha is painted. It reaches 2 beyond each end of the
        // text, and from 0.92 of the size above the baseline to 0.28 below it.
        if (Highlight is { Alpha: > 0 } behind)
        {
            painter.FillRect(RectF.FromLTRB(left - 2f, baseline - pixels * 0.92f, left + width + 2f, baseline + pixels * 0.28f), behind);
        }

        var color = TextColor ?? palette.Text;
        // Drawn left-aligned from the computed left, so the placement comes from the switch above
        // and not from DrawText.
        painter.DrawText(Sample,
            RectF.FromLTRB(left, area.Top, left + width + 4f, area.Bottom),
            font, color, ShadowGUI.HorizontalAlignment.Left, ShadowGUI.VerticalAlignment.Middle,
            ellipsize: true);

        // Decoration thickness is the rounded scale with a minimum of 1; scale 1.5 gives 2.
        var line = MathF.Max(1f, MathF.Round(painter.Metrics.Scale));
        if (Underline)
        {
            // The underline starts 0.14 of the size below the baseline, and the strike line at
            // 1010 starts 0.28 above it. Both span the measured width in the text colour.
            painter.FillRect(RectF.FromLTRB(left, baseline + pixels * 0.14f, left + width, baseline + pixels * 0.14f + line), color);
        }
        if (Strikethrough)
        {
            painter.FillRect(RectF.FromLTRB(left, baseline - pixels * 0.28f, left + width, baseline - pixels * 0.28f + line), color);
        }
    }
}
