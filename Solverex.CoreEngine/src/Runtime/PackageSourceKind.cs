namespace Solverex.CoreEngine.Runtime;

// Defines how a package should be sourced.
public enum PackageSourceKind : byte
{
    /// <summary>
    /// This is zero, so a zero-initialized field or byte reads as Unspecified.
    /// </summary>
    Unspecified = default,
    DistributionAssembly, // Using the corresponding distribution package
    LoadedInProcess,
    PrivateFeed,
    NuGetOrg,
    DocumentReference,
    LocalPath,
}
