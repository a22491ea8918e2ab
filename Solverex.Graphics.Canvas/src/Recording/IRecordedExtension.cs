namespace Solverex.Graphics.Canvas.Recording;

/// <summary>
/// Replays the extension's commands into the supplied sink.
/// </summary>
public interface IRecordedExtension
{
    /// <summary>
    /// Replay goes through the common sink, so a recording can target any backend.
    /// </summary>
    void ReplayInto(IGeometrySink sink);
}
