/*
 * A canvas bookmark: a name, a Smart flag, a canvas point and a zoom factor.
 */
using System.Numerics;

namespace DiOS.Contracts.DiDS;

/// <summary>一个书签。</summary>
public sealed class DiDSJSONGraphBookmark
{
    public string Name { get; set; }
    public bool Smart { get; set; }
    /// <summary>书签所指画布点位。</summary>
    public Vector2 Center { get; set; }
    /// <summary>缩放比例。</summary>
    public double Zoom { get; set; }
}
