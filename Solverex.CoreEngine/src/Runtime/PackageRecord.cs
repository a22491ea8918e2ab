namespace Solverex.CoreEngine.Runtime;

/// <summary>
/// One package a document declares. ResolvedVersion and ContentHash are only persisted by the
/// formats that carry the resolved package identity.
/// </summary>
public sealed record PackageRecord(
    PackageType Type,
    string Name,
    string? RequestedVersion,
    PackageSourceKind Source,
    string? HintPath,
    string? ResolvedVersion = null,
    string? ContentHash = null);
