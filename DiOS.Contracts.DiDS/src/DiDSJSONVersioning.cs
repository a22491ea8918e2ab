/*
 * Resolves DiDS file format version strings to aliases and enum members, and answers which format
 * features a version carries. Each alias pairs a code such as "v0.4" with a release name and an
 * enum member. Every lookup accepts either the code or the name, compared exactly and
 * case-sensitively. Describe, GetEnum and RefuseOlderVersion all scan AllHistoryVersions but
 * differ on unknown input: Describe throws ArgumentException and maps null or empty to the current
 * version, while the other two throw InvalidOperationException. The Carries* predicates compare
 * the enum against the version that introduced a feature.
 */
using System.Linq;

namespace DiOS.Contracts.DiDS;

public record VersionAlias(
  string VersionCode,
  string VersionName,
  DiDSJSONFileVersion VersionEnum)
{
  /// <summary>
  /// Name returns the code, not VersionName.
  /// </summary>
  public string Name => VersionCode;
}

public static class DiDSVersioningService
{
  public static readonly VersionAlias Version0_1 = new("v0.1", "DiOS Coming True", DiDSJSONFileVersion.Version0_1);
  public static readonly VersionAlias Version0_2 = new("v0.2", "Everything Has A Name", DiDSJSONFileVersion.Version0_2);
  public static readonly VersionAlias Version0_3 = new("v0.3", "A Document Is A Type", DiDSJSONFileVersion.Version0_3);
  public static readonly VersionAlias Version0_4 = new("v0.4", "An Array Is Worth Keeping", DiDSJSONFileVersion.Version0_4);
  public static readonly VersionAlias Version0_5 = new("v0.5", "A Type Argument Is A Property", DiDSJSONFileVersion.Version0_5);
  public static readonly VersionAlias Version0_6 = new("v0.6", "A Transition Rides Its Wire", DiDSJSONFileVersion.Version0_6);
  public static readonly VersionAlias Version0_7 = new("v0.7", "A Graph Knows Its Container", DiDSJSONFileVersion.Version0_7);
  public static readonly VersionAlias Version0_8 = new("v0.8", "A Symbol Knows Its Document", DiDSJSONFileVersion.Version0_8);
  public static readonly VersionAlias Version0_9 = new("v0.9", "A Title Is Not A Name, And A Type Takes Parameters", DiDSJSONFileVersion.Version0_9);

  /// <summary>
  /// Ordered oldest to newest; a version missing here is unknown to every lookup below.
  /// </summary>
  public static readonly VersionAlias[] AllHistoryVersions =
  [
    Version0_1,
    Version0_2,
    Version0_3,
    Version0_4,
    Version0_5,
    Version0_6,
    Version0_7,
    Version0_8,
    Version0_9,
  ];

  /// <summary>
  /// Returned by Describe for null or empty input, and the only version RefuseOlderVersion lets
  /// through.
  /// </summary>
  public static readonly VersionAlias CurrentNeoDOMFileFormatVersion = Version0_9;

  public static VersionAlias Describe(string fileFormatVersion)
  {
    if (string.IsNullOrEmpty(fileFormatVersion))
      return CurrentNeoDOMFileFormatVersion;
    // Example: "v0.4" and "An Array Is Worth Keeping" both resolve to Version0_4, while "v1.0"
    // throws.
    return AllHistoryVersions.FirstOrDefault(v => v.VersionCode == fileFormatVersion || v.VersionName == fileFormatVersion)
        ?? throw new System.ArgumentException($"'{fileFormatVersion}' is not a DiDS version this build knows; it writes up to {CurrentNeoDOMFileFormatVersion.VersionCode}.", nameof(fileFormatVersion));
  }

  public static DiDSJSONFileVersion GetEnum(string fileFormatVersion)
  {
    // Single throws when no alias matches, null included; unlike Describe, there is no fallback to
    // the current version here.
    var provided = AllHistoryVersions.Single(v => v.VersionName == fileFormatVersion || v.VersionCode == fileFormatVersion);

    return provided.VersionEnum;
  }

  public static void RefuseOlderVersion(string fileFormatVersion)
  {
    var provided = AllHistoryVersions.FirstOrDefault(v => v.VersionName == fileFormatVersion || v.VersionCode == fileFormatVersion);
    // Any string absent from the history is treated as written by a newer build.
    if (provided is null)
      throw new System.InvalidOperationException($"This file was written by a newer Solverex than this build can read: its DiDS version is '{fileFormatVersion}', and this build reads {CurrentNeoDOMFileFormatVersion.VersionCode}. Open it with the Solverex that wrote it.");
    // A known but non-current version such as "v0.8" is refused as older; only "v0.9" passes.
    if (provided.VersionEnum != CurrentNeoDOMFileFormatVersion.VersionEnum)
      throw new System.InvalidOperationException(DescribeOlderVersionRefusal(provided));
  }

  public static string DescribeOlderVersionRefusal(VersionAlias older)
    => $"This file was written by an older build of Solverex (DiDS {older.VersionCode}; this build reads {CurrentNeoDOMFileFormatVersion.VersionCode}) - regenerate it with the build that will open it.";

  /// <summary>
  /// 格式版本分水岭：data 载荷随连接的口类型落盘（DiDS/0.6）。
  /// </summary>
  public static bool CarriesConnectionPayloads(string fileFormatVersion)
    => GetEnum(fileFormatVersion) >= DiDSJSONFileVersion.Version0_6;

  /// <summary>格式版本分水岭：图籍携带容器身份（DiDS/0.7）。</summary>
  public static bool CarriesGraphContainment(string fileFormatVersion)
    => CarriesGraphContainment(GetEnum(fileFormatVersion));
  /// <summary>
  /// Example: Version0_6 gives false and Version0_7 gives true; the string overloads throw for
  /// unknown versions through GetEnum.
  /// </summary>
  public static bool CarriesGraphContainment(DiDSJSONFileVersion fileVersion)
    => fileVersion >= DiDSJSONFileVersion.Version0_7;

  /// <summary>
  /// 格式版本分水岭：类型型出口携带类型实参（DiDS/0.9）。
  /// </summary>
  public static bool CarriesGenericTypeParameters(string fileFormatVersion)
    => CarriesGenericTypeParameters(GetEnum(fileFormatVersion));
  public static bool CarriesGenericTypeParameters(DiDSJSONFileVersion fileVersion)
    => fileVersion >= DiDSJSONFileVersion.Version0_9;

  /// <summary>
  /// 格式版本分水岭：文档头携带 DocumentTypeName（DiDS/0.9）。
  /// </summary>
  public static bool CarriesDocumentTypeName(string fileFormatVersion)
    => GetEnum(fileFormatVersion) >= DiDSJSONFileVersion.Version0_9;
}
