/*
 * Holds the editor window size, canvas zoom and canvas center that the graph editor properties
 * optionally carry.
 */
using System.Numerics;

namespace DiOS.Contracts.DiDS.GUI
{
    #region public sealed class DIDSJSONEditorWindowWorkingArea

    public sealed class DIDSJSONEditorWindowWorkingArea
    {
        public Vector2 WindowSize { get; set; }
        /// <summary>
        /// Zoom is zero unless set.
        /// </summary>
        public double CanvasZoom { get; set; }
        public Vector2 CanvasCenter { get; set; }
    }

    #endregion
}
