using System.Numerics;

namespace Solverex.Multimedia.Types;

/// <summary>
/// These convert between the obsolete Vector3DHD and Solverex.Mathematics.Vector.Vector3d component
/// by component, X to X, Y to Y, Z to Z.
/// </summary>
public static class Vector3DHDCOnversion
{
    public static Vector3DHD SolverexMathematicsVector3dToVector3DHD(this Solverex.Mathematics.Vector.Vector3d v3)
    {
        return new Vector3DHD(v3.X, v3.Y, v3.Z);
    }
    public static Solverex.Mathematics.Vector.Vector3d Vector3DHDToSolverexMathematicsVector3d(this Vector3DHD v3)
    {
        return new Solverex.Mathematics.Vector.Vector3d(v3.X, v3.Y, v3.Z);
    }
}
