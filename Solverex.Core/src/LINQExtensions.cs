/*
 * Extension methods that build dictionaries and ordered dictionaries from key/value sequences, or
 * from arbitrary items through key and value selectors. They also project just the keys or values
 * of pair sequences, and pull out the value of the single matching pair. The Transform methods
 * check both arguments eagerly, then hand off to ToDictionary or to the selector-based
 * ToOrderedDictionary in this class, so a repeated resulting key throws there. SelectKeys and
 * SelectValues also check their arguments at call time, but their projection runs lazily.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Solverex.Core;

public static class LINQExtensions
{
    /// <summary>
    /// Keeps the source's enumeration order; the generic OrderedDictionary rejects a repeated key
    /// by throwing.
    /// </summary>
    public static OrderedDictionary<TKey, TValue> ToOrderedDictionary<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> source) 
        where TKey : notnull
    {
        return new OrderedDictionary<TKey, TValue>(source);
    }

    public static OrderedDictionary<TKey, TValue> ToOrderedDictionary<TKey, TValue>(
        this IEnumerable<KeyValuePair<TKey, TValue>> source, 
        IEqualityComparer<TKey> comparer) 
        where TKey: notnull
    {
        return new OrderedDictionary<TKey, TValue>(source, comparer);
    }

    /// <summary>
    /// Adds in source order through Add, so two items whose keySelector yields the same key throw.
    /// </summary>
    public static OrderedDictionary<TKey, TValue> ToOrderedDictionary<TSource, TKey, TValue>(
        this IEnumerable<TSource> source, 
        Func<TSource, TKey> keySelector, 
        Func<TSource, TValue> valueSelector) 
        where TKey : notnull
    {
        var orderedDictionary = new OrderedDictionary<TKey, TValue>();
        foreach (var item in source)
        {
            orderedDictionary.Add(keySelector(item), valueSelector(item));
        }
        return orderedDictionary;
    }

    /// <summary>
    /// Builds the non-generic OrderedDictionary with object keys and values; its Add also throws on
    /// a repeated key or a null key.
    /// </summary>
    public static OrderedDictionary ToOrderedDictionary<TSource>(
        this IEnumerable<TSource> source, 
        Func<TSource, object> keySelector, 
        Func<TSource, object> valueSelector)
    {
        var orderedDictionary = new OrderedDictionary();
        foreach (var item in source)
        {
            orderedDictionary.Add(keySelector(item), valueSelector(item));
        }
        return orderedDictionary;
    }


    public static IEnumerable<TResult> SelectKeys<TKey, TValue, TResult>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TKey, TResult> selector)
    {
        if (source == null)
            throw new ArgumentNullException("source");
        if (selector == null)
            throw new ArgumentNullException("selector");
        return source.Select(pair => selector(pair.Key));
    }

    public static IEnumerable<TResult> SelectValues<TKey, TValue, TResult>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TValue, TResult> selector)
    {
        if (source == null)
            throw new ArgumentNullException("source");
        if (selector == null)
            throw new ArgumentNullException("selector");
        return source.Select(pair => selector(pair.Value));
    }

    /// <summary>
    /// If two keys map to the same new key, for example "A" and "a" under ToLower, ToDictionary
    /// throws; the values are carried over unchanged.
    /// </summary>
    public static Dictionary<TNewKey, TValue> TransformDictinoaryKeys<TKey, TValue, TNewKey>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TKey, TNewKey> selector)
        where TNewKey : notnull
    {
        if(source == null)
            throw new ArgumentNullException("source");
        if(selector == null)
            throw new ArgumentNullException("selector");
        return source.ToDictionary(pair => selector(pair.Key), pair => pair.Value);
    }

    public static Dictionary<TKey, TNewValue> TransformDictionaryValues<TKey, TValue, TNewValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TValue, TNewValue> selector)
        where TKey : notnull
    {
        if (source == null)
            throw new ArgumentNullException("source");
        if (selector == null)
            throw new ArgumentNullException("selector");
        return source.ToDictionary(pair => pair.Key, pair => selector(pair.Value));
    }

    /// <summary>
    /// Goes through the selector overload of ToOrderedDictionary, so the new keys keep the source
    /// order.
    /// </summary>
    public static OrderedDictionary<TNewKey, TValue> TransformOrderedDictinoaryKeys<TKey, TValue, TNewKey>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TKey, TNewKey> selector)
        where TNewKey : notnull
    {
        if (source == null)
            throw new ArgumentNullException("source");
        if (selector == null)
            throw new ArgumentNullException("selector");
        return source.ToOrderedDictionary(pair => selector(pair.Key), pair => pair.Value);
    }

    public static OrderedDictionary<TKey, TNewValue> TransformOrderedDictionaryValues<TKey, TValue, TNewValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TValue, TNewValue> selector)
        where TKey : notnull
    {
        if (source == null)
            throw new ArgumentNullException("source");
        if (selector == null)
            throw new ArgumentNullException("selector");
        return source.ToOrderedDictionary(pair => pair.Key, pair => selector(pair.Value));
    }

    /// <summary>
    /// Single throws when the source is empty or holds more than one pair, so use this only where
    /// exactly one entry is expected.
    /// </summary>
    public static TValue SingleValue<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source)
    {
        return source.Single().Value;
    }

    public static TValue SingleValue<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<KeyValuePair<TKey, TValue>, bool> predicate)
    {
        return source.Single(predicate).Value;
    }

    /// <summary>
    /// Works like the pair-predicate overload, but the predicate receives the key and the value as
    /// separate arguments.
    /// </summary>
    public static TValue SingleValue<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source, Func<TKey, TValue, bool> predicate)
    {
        return source.Single(c => predicate(c.Key, c.Value)).Value;
    }
}
