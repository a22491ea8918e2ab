using System;
using DiOS.Contracts.DiDS.Abstraction;

namespace DiOS.Contracts.DiDS.Interfaces
{
    #region public interface IDiDSJSONNodeData

    /// <summary>
    /// Both members take the file's declared version, so a model can return a different shape for
    /// each format.
    /// </summary>
    public interface IDiDSJSONNodeData
    {
        /// <summary>
        /// The data type of <see cref="DiDSJSONNodeData.Attributes"/> for the given
        /// document format version.
        /// </summary>
        Type GetDataModelType(DiDSJSONFileVersion fileVersion);

        /// <summary>
        /// Returns the node data model for the given document format version and
        /// <paramref name="outputFilePath"/>.
        /// </summary>
        DiDSJSONBaseNode? GetDataModel(DiDSJSONFileVersion fileVersion, string outputFilePath);
    }

    #endregion
}
