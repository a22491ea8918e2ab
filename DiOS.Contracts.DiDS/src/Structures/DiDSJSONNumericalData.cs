/*
 * Structured data holding a single double-precision numeric value.
 */
using DiOS.Contracts.DiDS.Abstraction;

namespace DiOS.Contracts.DiDS.Structures;

public sealed class DiDSJSONNumericalData : DiDSJSONStructuredData
{
  public double Value { get; set; }
}
