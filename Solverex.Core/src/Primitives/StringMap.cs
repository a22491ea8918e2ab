/*
 * Dictionary from string keys to string values, using default case-sensitive key comparison.
 */
using System.Collections.Generic;

namespace Solverex.Core.Primitives;

public class StringMap : Dictionary<string, string>
{
    public StringMap() { }
}
