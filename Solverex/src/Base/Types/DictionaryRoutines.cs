/*
 * Exposes Dictionary<TKey, TValue> operations as static generic methods that take the dictionary
 * as their first argument. Every method except the Create overloads first checks its dictionary
 * argument for null and throws ArgumentNullException, then forwards to the matching Dictionary
 * member. A few methods add behaviour of their own: Clone keeps the source comparer unless another
 * is given, GetOrDefault returns a fallback on a miss, and AddOrRejectDuplicate reports a
 * duplicate key as a message rather than throwing. ToArray copies the entries into an array, and
 * AddRange either overwrites duplicate keys or throws on the first one. The class holds no state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solverex.Base.Types;

/// <summary>
/// Routine helpers for <see cref="Dictionary{TKey, TValue}"/>.
/// </summary>
public static class DictionaryRoutines
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue> Create<TKey, TValue>()
        => new();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue> Create<TKey, TValue>(int capacity)
        => new(capacity);

    /// <summary>
    /// A null comparer makes the dictionary use the default equality comparer for TKey.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue> Create<TKey, TValue>(IEqualityComparer<TKey>? comparer)
        => new(comparer);

    /// <summary>
    /// A negative capacity makes the Dictionary constructor throw ArgumentOutOfRangeException.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue> Create<TKey, TValue>(int capacity, IEqualityComparer<TKey>? comparer)
        => new(capacity, comparer);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue> Clone<TKey, TValue>(Dictionary<TKey, TValue> source, IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The copy constructor does not keep the source comparer by itself, so it is passed
        // explicitly. Without it, a case-insensitive source would clone into a case-sensitive
        // dictionary. A different comparer can merge keys: cloning "a" and "A" from an ordinal
        // source with OrdinalIgnoreCase throws ArgumentException.
        return comparer is null
            ? new Dictionary<TKey, TValue>(source, source.Comparer)
            : new Dictionary<TKey, TValue>(source, comparer);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Count<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.Count;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Capacity<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // Capacity counts the allocated entry slots, so it is at least Count.
        return dictionary.Capacity;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IEqualityComparer<TKey> Comparer<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.Comparer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue>.KeyCollection Keys<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.Keys;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Dictionary<TKey, TValue>.ValueCollection Values<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.Values;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ContainsKey<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.ContainsKey(key);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool ContainsValue<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TValue value)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.ContainsValue(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TValue Get<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // A missing key throws KeyNotFoundException; GetOrDefault and TryGet avoid that.
        return dictionary[key];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TValue? GetOrDefault<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue? defaultValue = default)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // A stored value equal to defaultValue looks the same as a missing key. For example, a key
        // mapped to null and an absent key both return null when no fallback is given.
        return dictionary.TryGetValue(key, out var existing) ? existing : defaultValue;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryGet<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, out TValue? value)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // On a miss the method returns false and sets value to default(TValue).
        return dictionary.TryGetValue(key, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Set<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // The indexer inserts a new key or silently replaces the value of an existing one.
        dictionary[key] = value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Add<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // Unlike Set, a duplicate key throws ArgumentException here.
        dictionary.Add(key, value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool TryAdd<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // A duplicate key returns false and leaves the stored value unchanged.
        return dictionary.TryAdd(key, value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool AddOrRejectDuplicate<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, TValue value, out string? error)
    {
        ArgumentNullException.ThrowIfNull(dictionary);

        // A null key makes TryAdd throw before either branch is reached, so the message below is
        // built only for a real duplicate.
        if (dictionary.TryAdd(key, value))
        {
            error = null;
            return true;
        }

        // The key is formatted with its ToString output.
        error = $"An element with the same key already exists. Key: {key}";
        return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Remove<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        return dictionary.Remove(key);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool Remove<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TKey key, out TValue? value)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // When the key is absent the method returns false and sets value to default(TValue).
        return dictionary.Remove(key, out value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Clear<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        dictionary.Clear();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int EnsureCapacity<TKey, TValue>(Dictionary<TKey, TValue> dictionary, int capacity)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // Returns the resulting capacity, which is at least the requested one; a negative request
        // throws ArgumentOutOfRangeException.
        return dictionary.EnsureCapacity(capacity);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void TrimExcess<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        dictionary.TrimExcess();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void TrimExcess<TKey, TValue>(Dictionary<TKey, TValue> dictionary, int capacity)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // A capacity below Count throws ArgumentOutOfRangeException.
        dictionary.TrimExcess(capacity);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static KeyValuePair<TKey, TValue>[] ToArray<TKey, TValue>(Dictionary<TKey, TValue> dictionary)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        // An empty dictionary returns an empty collection expression and allocates nothing.
        if (dictionary.Count == 0)
            return [];

        // The array is sized to Count and filled in the dictionary's enumeration order. If the
        // dictionary is modified during the loop, the enumerator throws InvalidOperationException.
        var output = new KeyValuePair<TKey, TValue>[dictionary.Count];
        var index = 0;
        foreach (var entry in dictionary)
            output[index++] = entry;

        return output;
    }

    /// <summary>
    /// Adds all entries from <paramref name="items"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void AddRange<TKey, TValue>(
        Dictionary<TKey, TValue> dictionary,
        IEnumerable<KeyValuePair<TKey, TValue>> items,
        bool overwriteExisting = false)
    {
        ArgumentNullException.ThrowIfNull(dictionary);
        ArgumentNullException.ThrowIfNull(items);

        // With overwriting on, a key repeated in items keeps its last value. For example, (k,1)
        // followed by (k,2) leaves k mapped to 2.
        if (overwriteExisting)
        {
            foreach (var entry in items)
                dictionary[entry.Key] = entry.Value;
            return;
        }

        // Here the first duplicate key throws ArgumentException, whether it is already in the
        // dictionary or repeated in items. Entries added before that point stay in the dictionary.
        foreach (var entry in items)
            dictionary.Add(entry.Key, entry.Value);
    }
}
