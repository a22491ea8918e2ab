/*
 * Lists two node styles, Simple (0) and Named (1), for graph visualization.
 */
namespace Solverex.CoreEngine.Interop.Visualization;

public enum GraphVisualizationNodeStyle
{
    Simple,
    Named,
}
