namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// Timings from the most recent frame. Upload and present are separate measurements, so a slow
/// present is never mixed up with a slow paint.
/// </summary>
public sealed class SurfaceFrameStatistics
{
    /// <summary>Milliseconds the last run frame took, input and animation included.</summary>
    public double RunFrameMilliseconds { get; private set; }

    /// <summary>Milliseconds copying the framebuffer into the surface on the last presented frame.</summary>
    public double UploadMilliseconds { get; private set; }

    /// <summary>Milliseconds the present took on the last presented frame.</summary>
    public double PresentMilliseconds { get; private set; }

    /// <summary>Frames that completed a present.</summary>
    public long FramesPresented { get; private set; }

    /// <summary>Frames that ran, presented or not.</summary>
    public long FramesRun { get; private set; }

    /// <summary>The surface's integer size at the last frame.</summary>
    public (int Width, int Height) SurfaceSize { get; private set; }

    public SurfaceFrameStatistics() { }

    /// <summary>
    /// FramesRun, the run time and the size update on every call. FramesPresented and the upload
    /// and present times change only when a present completed, so they keep the last presented
    /// frame's values.
    /// </summary>
    internal void Record(double runFrame, PresentOutcome outcome, int width, int height)
    {
        FramesRun++;
        RunFrameMilliseconds = runFrame;
        SurfaceSize = (width, height);
        if (!outcome.Presented) return;
        FramesPresented++;
        UploadMilliseconds = outcome.UploadMilliseconds;
        PresentMilliseconds = outcome.PresentMilliseconds;
    }
}
