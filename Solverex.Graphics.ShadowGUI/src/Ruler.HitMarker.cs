using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

public partial class Ruler
{
    /// <summary>The marker under <paramref name="point"/>: an indent wedge first, then a
    /// tab stop (whose index is left in <c>_draggingTab</c>), then a margin when margins may
    /// be dragged. <see cref="RulerMarker.None"/> when nothing is hit.</summary>
    private RulerMarker HitMarker(Vector2 point)
    {
        if (ShowIndentMarkers)
        {
            foreach (var marker in new[] { RulerMarker.FirstLineIndent, RulerMarker.StartIndent, RulerMarker.EndIndent })
            {
                if (MarkerRect(marker).Contains(point))
                {
                    return marker;
                }
            }
        }

        if (ShowTabStops)
        {
            for (int index = 0; index < _tabStops.Count; index++)
            {
                if (TabRect(index).Contains(point))
                {
                    _draggingTab = index;
                    return RulerMarker.TabStop;
                }
            }
        }

        if (AllowMarginDrag)
        {
            foreach (var marker in new[] { RulerMarker.ContentStart, RulerMarker.ContentEnd })
            {
                if (MarkerRect(marker).Contains(point))
                {
                    return marker;
                }
            }
        }

        return RulerMarker.None;
    }
}
