namespace DiOS.Contracts.DiDS.GUI
{
    #region public class DiDSJSONGraphEditorProperties

    /// <summary>
    /// Runtime properties are plain .NET state. Serialization conventions that vary by runtime belong in
    /// explicit DTOs or converters.
    /// </summary>
    public class DiDSJSONGraphEditorProperties
    {
        public bool ReactiveMode { get; set; }
        public bool ExclusiveMode { get; set; }
        public bool HideEditorSidePanels { get; set; }
        /// <summary>
        /// Null means the document stores no window layout, and it is written to JSON as null.
        /// </summary>
        public DIDSJSONEditorWindowWorkingArea? WorkingArea { get; set; } = null;
        public bool IsReadOnly { get; set; }
        public bool ShowCanvasGrid { get; set; }
        public bool HideNodeConnectors { get; set; }
        public bool HideEditorGraphMenu { get; set; }
        public bool ShowMiniMap { get; set; }
        public bool HideNodeOutputs { get; set; }
        public bool HideGraphEditorNodeControlActionButtons { get; set; }
    }

    #endregion
}
