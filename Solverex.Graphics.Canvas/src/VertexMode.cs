/*
 * There are three vertex layouts, and Triangles is zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas;

public enum VertexMode
{
    Triangles,
    TriangleStrip,
    TriangleFan,
}
