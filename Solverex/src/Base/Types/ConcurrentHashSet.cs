/*
 * Provides a thread-safe set by storing each element as a key of a ConcurrentDictionary whose byte
 * values are ignored, so adding, removing and membership tests all delegate to the dictionary's
 * key operations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Solverex.Base.Types
{
  public class ConcurrentHashSet<T> : ICollection<T>, IEnumerable<T>, System.Collections.IEnumerable, IReadOnlyCollection<T>
  {
    /// <summary>
    /// Only the keys matter; every add stores 0 as the value.
    /// </summary>
    private readonly ConcurrentDictionary<T, byte> _dict;

    public ConcurrentHashSet()
    {
      _dict = new ConcurrentDictionary<T, byte>();
    }

    public ConcurrentHashSet(IEqualityComparer<T> comparer)
    {
      _dict = new ConcurrentDictionary<T, byte>(comparer);
    }

    public ConcurrentHashSet(IEnumerable<T> collection, IEqualityComparer<T>? comparer = null)
    {
      ArgumentNullException.ThrowIfNull(collection);

      _dict = new ConcurrentDictionary<T, byte>(comparer ?? EqualityComparer<T>.Default);

      foreach (var item in collection)
      {
        // TryAdd skips duplicates in the input, so the set keeps one entry per item that is
        // distinct under the comparer.
        _dict.TryAdd(item, 0);
      }
    }

    public int Count => _dict.Count;

    public bool IsReadOnly => false;

    public IEqualityComparer<T> Comparer => _dict.Comparer;

    /// <summary>
    /// Returns false and leaves the set unchanged when the item is already present.
    /// </summary>
    public bool Add(T item)
    {
      return _dict.TryAdd(item, 0);
    }

    void ICollection<T>.Add(T item) => Add(item);

    public bool Remove(T item)
    {
      return _dict.TryRemove(item, out _);
    }

    public bool Contains(T item)
    {
      return _dict.ContainsKey(item);
    }

    public void Clear()
    {
      _dict.Clear();
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      _dict.Keys.CopyTo(array, arrayIndex);
    }

    public IEnumerator<T> GetEnumerator()
    {
      return _dict.Keys.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
