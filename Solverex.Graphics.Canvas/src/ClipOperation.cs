namespace Solverex.Graphics.Canvas;

/// <summary>
/// Sets how a new clip shape combines with the current clip.
/// </summary>
public enum ClipOperation
{
    /// <summary>Keep pixels inside the new clip shape.</summary>
    Intersect,

    /// <summary>Keep pixels outside the new clip shape.</summary>
    Difference,
}
