namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Collections.Generic;
using Solverex.Multimedia.Image;

/// <summary>
/// One row of a menu, shared by <see cref="ContextMenu"/>, <see cref="MenuBar"/>,
/// <see cref="SplitButton"/> and the tool bar's overflow. Rows are mutable: a host updates text,
/// enabled and checked state in place before the menu opens.
/// </summary>
public class MenuItem
{
    public MenuItem(string text, Action? action = null, Icon icon = Icon.None)
    {
        Text = text ?? string.Empty;
        Action = action;
        Icon = icon;
    }

    public string Text { get; set; }

    /// <summary>Runs after the whole menu chain has closed.</summary>
    public Action? Action { get; set; }

    public Icon Icon { get; set; }

    public bool IsEnabled { get; set; } = true;

    /// <summary>Null for a plain row; true or false for a row that shows a check column.</summary>
    public bool? IsChecked { get; set; }

    /// <summary>Draws the row in the danger colour.</summary>
    public bool IsDestructive { get; set; }

    /// <summary>The key stroke shown at the right edge; empty for none.</summary>
    public string Shortcut { get; set; } = string.Empty;

    public string? Tooltip { get; set; }

    /// <summary>A small picture drawn in the leading column instead of the icon.</summary>
    public PixelImage? Thumbnail { get; set; }

    /// <summary>The rows of the nested menu this row opens.</summary>
    public List<MenuItem>? SubItems { get; set; }

    public bool HasSubMenu => SubItems is { Count: > 0 };

    public bool IsSeparatorItem { get; private init; }

    public bool IsHeaderItem { get; private init; }

    /// <summary>A divider line between groups of rows.</summary>
    public static MenuItem Separator() => new(string.Empty) { IsSeparatorItem = true, IsEnabled = false };

    /// <summary>A caption over a group of rows; it cannot be chosen.</summary>
    public static MenuItem Header(string text) => new(text) { IsHeaderItem = true, IsEnabled = false };
}
