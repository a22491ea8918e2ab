namespace DiOS.Contracts.DiDS.Structures
{
    #region public static class DiDSEditorAttributeNames

    /// <summary>
    /// Names of the standardized editor metadata fields that DiDS documents may carry in an
    /// `EditorAttributes` dictionary. A field keeps its name in every document of the same file
    /// version, so a host that ignores the dictionary entirely still reads a complete document, and
    /// a host that understands it never has to guess between two spellings of the same fact.
    /// Explicit; do not invent variants elsewhere.
    /// </summary>
    public static class DiDSEditorAttributeNames
    {
        /// <summary>Node position on the board, as a `DiDSJSONEditorValue` vector.</summary>
        public const string Location = "Location";

        /// <summary>Rendered size of the node on the board, as a `DiDSJSONEditorValue` vector.</summary>
        public const string RenderedSize = "RenderedSize";
    }

    #endregion
}
