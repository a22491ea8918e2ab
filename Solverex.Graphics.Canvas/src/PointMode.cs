namespace Solverex.Graphics.Canvas;

/// <summary>
/// Sets how a point list is drawn.
/// </summary>
public enum PointMode
{
    /// <summary>One round cap per point.</summary>
    Points,

    /// <summary>Independent line segments between successive pairs.</summary>
    Lines,

    /// <summary>Polyline that connects all points.</summary>
    Polygon,
}
