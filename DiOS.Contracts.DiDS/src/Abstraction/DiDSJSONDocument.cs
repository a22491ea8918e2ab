using System;
using System.Collections.Generic;
using Solverex.Abstraction;
using DiOS.Contracts.DiDS.GUI;
using DiOS.Contracts.DiDS.Structures;

namespace DiOS.Contracts.DiDS.Abstraction
{
    /// <summary>
    /// The root document of a DiDS file. `FileVersion` is the format version declared by the file
    /// itself, because every version-dependent decision is made against it, not against the host's
    /// own current version.
    /// </summary>
    #region public sealed class DiDSJSONDocument

    public sealed class DiDSJSONDocument
    {
        public string? EditorName { get; set; }
        public string? EditorVersion { get; set; }
        public DiDSJSONGraphEditorProperties? EditorProperties { get; set; }
        /// <summary>
        /// File-scoped equivalent of <see cref="DiDSJSONNodeData.EditorAttributes"/>.
        /// </summary>
        public Dictionary<string, DiDSJSONEditorValue>? EditorAttributes { get; set; }

        /// <summary>
        /// New documents default to the current format version; loaded files replace it with the
        /// version they declare.
        /// </summary>
        public string FileVersion { get; set; } = DiDSVersioningService.CurrentNeoDOMFileFormatVersion.VersionCode;

        /// <summary>
        /// Author-facing version label. It is documentation, not the <see cref="FileVersion"/>
        /// discriminator the reader negotiates by.
        /// </summary>
        public string FileVersionName { get; set; } = DiDSVersioningService.CurrentNeoDOMFileFormatVersion.VersionName;

        /// <summary>
        /// DocumentInformation and the arrays default to empty, so a file that leaves them out
        /// never yields null here.
        /// </summary>
        public DiDSJSONDocumentData DocumentInformation { get; set; } = new();
        /// <summary>
        /// Graphs must stay named Graphs, because wrapping, unwrapping and the deserializer all
        /// look the array up by this name.
        /// </summary>
        public DiDSJSONGraphData[] Graphs { get; set; } = Array.Empty<DiDSJSONGraphData>();
        public DiDSJSONNodeArchetype[] Archetypes { get; set; } = Array.Empty<DiDSJSONNodeArchetype>();
        public DiDSJSONPackageReference[] Packages { get; set; } = Array.Empty<DiDSJSONPackageReference>();
        public DiDSJSONAssetReference[] Assets { get; set; } = Array.Empty<DiDSJSONAssetReference>();
    }

    #endregion
}
