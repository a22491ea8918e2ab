namespace DiOS.Contracts.DiDS.Abstraction
{
    #region public class DiDSJSONBaseNode

    /// <summary>
    /// Plain node record that carries its type by name.
    /// </summary>
    public class DiDSJSONBaseNode : DiDSJSONNodeData
    {
        /// <summary>
        /// The record carries its type by this name instead of by a CLR model.
        /// </summary>
        public string? CustomTypeName { get; set; }
    }

    #endregion
}
