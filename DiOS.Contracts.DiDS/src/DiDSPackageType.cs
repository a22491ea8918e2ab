namespace DiOS.Contracts.DiDS
{
    #region public enum DiDSPackageType

    /// <summary>
    /// Closed set of package-type discriminators carried by a DiDS file's <c>Packages</c> array.
    /// A consumer dispatches on these values, never on an informal tag string.
    /// </summary>
    public enum DiDSPackageType
    {
        /// <summary>A managed-code plugin assembly the host loads through its plugin loader.</summary>
        Plugin = 0,

        /// <summary>A module project: mergeable source offered by a package repository.</summary>
        Module = 1,

        /// <summary>A cherry-picked node archetype or subgraph definition pulled into this model.</summary>
        CherryPick = 2,

        /// <summary>A reference to another DiDS document.</summary>
        Document = 3,

        /// <summary>A source file merged at package build time.</summary>
        SourceFile = 4
    }

    #endregion
}
