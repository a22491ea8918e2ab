/*
 * Adds each item of a sequence to a hash set, skipping null items; the set itself ignores repeats.
 */
using System.Collections.Generic;

namespace Solverex.Core;

public static class HashSetExtension
{
    public static void AddRange<TType>(this HashSet<TType> hashset, IEnumerable<TType> items)
    {
        foreach (var item in items)
        {
            if (item == null) continue;
            hashset.Add(item);
        }
    }
}
