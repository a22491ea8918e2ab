namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>A viewport source that renders into a native target.</summary>
    public interface IViewportNativeSource : IViewportSource
    {
        /// <summary>Renders into the viewport's backend native target.</summary>
        void RenderNative(in ViewportPass pass);

        /// <summary>Where the frame should be rendered.</summary>
        ViewportSurfaceKind NativeSurface => ViewportSurfaceKind.OpenGL;
    }
}
