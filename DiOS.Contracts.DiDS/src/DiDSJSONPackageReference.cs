namespace DiOS.Contracts.DiDS;

/// <summary>文档引用的一个包条目（文档级依赖声明）。</summary>
public record DiDSJSONPackageReference(
  DiDSPackageType Type,
  string Name,
  string Version,
  string PackageSource,
  string HintPath)
{
  /// <summary>解析后的确切版本/Tag。</summary>
  public string ResolvedVersion { get; init; }
  /// <summary>包内容哈希。</summary>
  public string ContentHash { get; init; }
}
