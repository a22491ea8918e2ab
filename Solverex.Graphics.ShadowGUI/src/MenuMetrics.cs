namespace Solverex.Graphics.ShadowGUI;

using System;

/// <summary>
/// The dimensions of a menu's rows and columns, in device pixels. <see cref="FromTheme"/> derives
/// them from the theme's metrics, so they follow its scale.
/// </summary>
public sealed record MenuMetrics
{
    /// <summary>An ordinary row.</summary>
    public float ItemHeight { get; init; }

    public float HeaderHeight { get; init; }

    /// <summary>A separator row; its rule runs along the middle.</summary>
    public float SeparatorHeight { get; init; }

    /// <summary>Above the first row and below the last.</summary>
    public float VerticalPadding { get; init; }

    /// <summary>Between the menu's edge and its rows, on both sides.</summary>
    public float RowInset { get; init; }

    /// <summary>Between a row's edge and its content.</summary>
    public float TextPadding { get; init; }

    /// <summary>The leading column that holds icons and check marks.</summary>
    public float IconColumn { get; init; }

    /// <summary>The width a row without a leading column adds around its text.</summary>
    public float TextColumn { get; init; }

    public float IconSize { get; init; }

    /// <summary>The trailing room at the right edge, where a nested menu's chevron sits.</summary>
    public float Gutter { get; init; }

    /// <summary>Between a row's text and its shortcut.</summary>
    public float ShortcutGap { get; init; }

    /// <summary>The narrowest text column a menu takes.</summary>
    public float MinimumWidth { get; init; }

    /// <summary>The room kept free below a menu at the edge of the surface.</summary>
    public float EdgeGap { get; init; }

    /// <summary>The side of a row thumbnail.</summary>
    public float EffectiveThumbnailSize { get; init; }

    /// <summary>
    /// Rows as tall as the theme's list rows and the icon at the theme's icon size; the other
    /// lengths are design units times the theme's scale, rounded to whole pixels.
    /// </summary>
    public static MenuMetrics FromTheme(Metrics metrics)
    {
        ArgumentNullException.ThrowIfNull(metrics);
        float s = metrics.Scale;
        float padding = MathF.Round(10f * s);
        return new MenuMetrics
        {
            ItemHeight = metrics.RowHeight,
            HeaderHeight = MathF.Round(metrics.RowHeight * 0.85f),
            SeparatorHeight = MathF.Round(9f * s),
            VerticalPadding = metrics.GapSmall,
            RowInset = MathF.Round(4f * s),
            TextPadding = padding,
            // The text after the leading column starts 0.6 of the padding back from the column's
            // end, so the icon is followed by the same gap the row edge has.
            IconColumn = metrics.IconSize + (padding * 1.6f),
            TextColumn = padding * 2f,
            IconSize = metrics.IconSize,
            Gutter = MathF.Round(18f * s),
            ShortcutGap = MathF.Round(24f * s),
            MinimumWidth = MathF.Round(140f * s),
            EdgeGap = MathF.Round(16f * s),
            EffectiveThumbnailSize = MathF.Round(32f * s),
        };
    }
}
