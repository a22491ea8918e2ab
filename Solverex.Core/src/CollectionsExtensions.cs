/*
 * Bulk-fill and lookup helpers for dictionaries. AddRange inserts through Add, so a repeated key
 * throws. SetRange writes through the indexer, so a later duplicate overwrites an earlier one.
 * TryGet turns a failed lookup into the value type's default. The fill methods return the same
 * dictionary they were given, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Solverex.Core;

public static class CollectionsExtensions
{
    /// <summary>
    /// Entries added before a duplicate key is reached stay in the dictionary, because the loop
    /// does not undo them.
    /// </summary>
    public static TDictionary AddRange<TDictionary, TKey, TValue>(this TDictionary dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        where TDictionary : IDictionary<TKey, TValue>
    {
        foreach(var item in items)
        {
            dictionary.Add(item.Key, item.Value);
        }
        return dictionary;
    }

    public static TDictionary AddRange<TDictionary, TSource, TKey, TValue>(this TDictionary dictionary, IEnumerable<TSource> items, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        where TDictionary : IDictionary<TKey, TValue>
    {
        foreach(var item in items)
        {
            dictionary.Add(keySelector(item), valueSelector(item));
        }
        return dictionary;
    }

    /// <summary>
    /// For the items (a,1) and (a,2), the dictionary ends with a mapped to 2, since the last write
    /// wins.
    /// </summary>
    public static TDictionary SetRange<TDictionary, TKey, TValue>(this TDictionary dictionary, IEnumerable<KeyValuePair<TKey, TValue>> items)
        where TDictionary : IDictionary<TKey, TValue>
    {
        foreach(var item in items)
        {
            dictionary[item.Key] = item.Value;
        }
        return dictionary;
    }

    public static TDictionary SetRange<TDictionary, TSource, TKey, TValue>(this TDictionary dictionary, IEnumerable<TSource> items, Func<TSource, TKey> keySelector, Func<TSource, TValue> valueSelector)
        where TDictionary : IDictionary<TKey, TValue>
    {
        foreach(var item in items)
        {
            dictionary[keySelector(item)] = valueSelector(item);
        }
        return dictionary;
    }

    /// <summary>
    /// A missing key and a key stored with the default value both return default, for example 0 for
    /// int; use TryGetValue when the two must be told apart.
    /// </summary>
    public static TValue? TryGet<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key)
    {
        if(dict.TryGetValue(key, out var value))
            return value;
        else
            return default(TValue);
    }

    public static TValue? TryGet<TKey, TValue>(this OrderedDictionary<TKey, TValue> dict, TKey key)
        where TKey : notnull
    {
        if(dict.TryGetValue(key, out var value))
            return value;
        else
            return default(TValue);
    }
}
