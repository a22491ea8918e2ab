namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// What a <see cref="Viewport3D"/> shows. A source is either an
/// <see cref="IViewportImageSource"/> or an <see cref="IViewportNativeSource"/>; the pane
/// switches on which one it was given.
/// </summary>
public interface IViewportSource
{
}
