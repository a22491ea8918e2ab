/*
 * Groups three independent doubles, Min, Max and Value, with no enforced ordering.
 */
using System;

namespace Solverex.Core.Primitives;

public struct Range
{
    public double Min {  get; set; }
    public double Max { get; set; }
    public double Value { get; set; }
}
