namespace DiOS.Contracts.DiDS
{
    #region public enum DiDSJSONFileVersion

    /// <summary>
    /// Every DiDS file format version this reader understands.
    /// </summary>
    public enum DiDSJSONFileVersion
    {
        /// <summary>
        /// The member order fixes the underlying integers, so reordering changes any value stored
        /// as a number.
        /// </summary>
        Version0_1,
        Version0_2,
        Version0_3,
        Version0_4,
        Version0_5,
        Version0_6,
        Version0_7,
        Version0_8,
        Version0_9
    }

    #endregion
}
