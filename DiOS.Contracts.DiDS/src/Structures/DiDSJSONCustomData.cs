/*
 * Structured data holding a type name, its JSON text, and a text-fallback flag.
 */
using DiOS.Contracts.DiDS.Abstraction;

namespace DiOS.Contracts.DiDS.Structures;

public sealed class DiDSJSONCustomData : DiDSJSONStructuredData
{
  public string TypeName { get; set; }
  public string Json { get; set; }
  public bool IsTextFallback { get; set; }
}
