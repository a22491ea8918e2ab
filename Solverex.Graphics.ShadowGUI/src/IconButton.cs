namespace Solverex.Graphics.ShadowGUI;

using System;
using Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// A square, flat button showing only an icon. The tooltip doubles as its accessible name.
/// </summary>
public class IconButton : Button
{
    public IconButton(Icon icon, Action? onClick, string? tooltip = null) : base(string.Empty, onClick)
    {
        Icon = icon;
        Tooltip = tooltip;
        Variant = ButtonVariant.Subtle;
    }

    /// <summary>As wide as it is tall, at the height of its size class.</summary>
    protected override SizeF MeasureCore(SizeF available) => new(HeightForSize, HeightForSize);
}
