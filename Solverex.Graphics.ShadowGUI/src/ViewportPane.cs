using System.Numerics;

namespace Solverex.Graphics.ShadowGUI
{
    public interface IViewportImageSource : IViewportSource
    {
        /// <summary>
        /// The image size is given in device pixels. deltaSeconds is the time since the previous
        /// frame, for animated scenes.
        /// </summary>
        Solverex.Multimedia.Image.PixelImage RenderViewport(Viewport3D pane, int pixelWidth, int pixelHeight, float deltaSeconds);
    }

    /// <summary>What a viewport renders into.</summary>
    public enum ViewportSurfaceKind { Image, OpenGL, Vulkan }

    /// <summary>How a rendered surface is scaled into its pane.</summary>
    public enum SurfaceScaleMode { Fit, Integer, Stretch }

    /// <summary>How a rendered surface is filtered when scaled.</summary>
    public enum SurfaceScaleFilter { Linear, Nearest }
}
