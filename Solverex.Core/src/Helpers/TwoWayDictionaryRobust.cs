using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Solverex.Core.Helpers
{
    /// <summary>
    /// Provides a mechanism for making the lookup of 2 types in either direction.
    /// Existing relationships can be updated from either side, as long as no
    /// other association would be broken.
    /// </summary>
    /// <typeparam name="T1">Type  1 (an item with this type is used as Value2's key)</typeparam>
    /// <typeparam name="T2">Type 2 (an item with this type is used as Value1's key)</typeparam>
    public class TwoWayDictionaryRobust<T1, T2> : IEnumerable<KeyValuePair<T1, T2>>
    {
        /// <summary>
        /// Both maps always hold the same pairs mirrored; every mutation updates both so a lookup
        /// in either direction agrees.
        /// </summary>
        private readonly Dictionary<T1, T2> _forward = new();
        private readonly Dictionary<T2, T1> _reverse = new();

        public TwoWayDictionaryRobust()
        {
            // The indexers route writes through the same conflict checks as the class indexers, so
            // assigning through Forward or Reverse cannot break the pairing.
            Forward = new Indexer<T1, T2>(_forward, SetForward);
            Reverse = new Indexer<T2, T1>(_reverse, SetReverse);
        }

        public Indexer<T1, T2> Forward { get; }
        public Indexer<T2, T1> Reverse { get; }

        public ICollection<T1> Keys => _forward.Keys;
        public ICollection<T2> Values => _forward.Values;

        public ICollection<T2> ReverseKeys => _reverse.Keys;
        public ICollection<T1> ReverseValues => _reverse.Values;

        public int Count => _forward.Count;

        /// <summary>
        /// If T1 and T2 are the same type, this indexer and the one below have identical
        /// signatures, so neither can be called; use Forward or Reverse then.
        /// </summary>
        public T2 this[T1 key]
        {
            get => _forward[key];
            set => SetForward(key, value);
        }

        public T1 this[T2 key]
        {
            get => _reverse[key];
            set => SetReverse(key, value);
        }

        /// <summary>
        /// Add an item to the collection. This method cannot be used
        /// to alter existing relationships.
        /// </summary>
        /// <param name="t1">A value for the first item</param>
        /// <param name="t2">A value for the second item</param>
        public void Add(T1 t1, T2 t2)
        {
            // Checking before either Add keeps the maps from getting out of step; re-adding an
            // identical pair still throws from _forward.Add.
            EnsureCanAssociate(t1, t2);
            _forward.Add(t1, t2);
            _reverse.Add(t2, t1);
        }

        /// <summary>
        /// Add or update a pair in the forward direction.
        /// </summary>
        public void Set(T1 t1, T2 t2) => SetForward(t1, t2);

        /// <summary>
        /// Returns true if the first value provided exists as a key in this dictionary
        /// </summary>
        /// <param name="t1">First value</param>
        public bool ContainsKey(T1 t1) => _forward.ContainsKey(t1);

        /// <summary>
        /// Returns true if the second value provided exists as a key in this dictionary
        /// </summary>
        /// <param name="t2">Second value</param>
        public bool ContainsKey(T2 t2) => _reverse.ContainsKey(t2);

        /// <summary>
        /// If the first value is found in the dictionary, the out parameter is set to correspending second value
        /// it returns true else, it returns false
        /// </summary>
        /// <param name="t1">First Key</param>
        /// <param name="t2">Value for the first key</param>
        /// <returns></returns>
        public bool TryGetValue(T1 t1, out T2 t2) => _forward.TryGetValue(t1, out t2);

        /// <summary>
        /// If the second value is found in the dictionary, the out parameter is set to correspending first value
        /// it returns true else, it returns false
        /// </summary>
        /// <param name="t2">Second Key</param>
        /// <param name="t1">Value for the second key</param>
        /// <returns></returns>
        public bool TryGetKey(T2 t2, out T1 t1) => _reverse.TryGetValue(t2, out t1);

        /// <summary>
        /// Remove an item based on the first value of an already existing association.
        /// </summary>
        /// <param name="t1">The value of the first item in the association to be removed</param>
        public bool Remove(T1 t1)
        {
            // The partner value is read before removal because it is the key needed to clear the
            // reverse entry.
            if (!_forward.TryGetValue(t1, out var t2))
                return false;

            _forward.Remove(t1);
            _reverse.Remove(t2);
            return true;
        }

        /// <summary>
        ///Remove an item based on the second value of an already existing association.
        /// </summary>
        /// <param name="t2">the value of the second item in the association to be removed</param>
        public bool Remove(T2 t2)
        {
            if (!_reverse.TryGetValue(t2, out var t1))
                return false;

            _reverse.Remove(t2);
            _forward.Remove(t1);
            return true;
        }

        /// <summary>
        /// Remove all items from the collection.
        /// </summary>
        public void Clear()
        {
            _forward.Clear();
            _reverse.Clear();
        }

        private void SetForward(T1 t1, T2 t2)
        {
            if (_forward.TryGetValue(t1, out var oldT2))
            {
                // Reassigning the current value is a no-op, so it never trips the conflict check
                // below.
                if (EqualityComparer<T2>.Default.Equals(oldT2, t2))
                    return;

                // For example, with pairs (a,1) and (b,2), setting a to 2 throws because 2 already
                // belongs to b; setting a to 3 succeeds and frees 1.
                if (_reverse.TryGetValue(t2, out var ownerOfNewT2)
                    && !EqualityComparer<T1>.Default.Equals(ownerOfNewT2, t1))
                    throw new ArgumentException("The value is already associated with a different key.");

                // The old value must be unlinked first, or it would remain in the reverse map
                // pointing at t1 after t1 moves to t2.
                _reverse.Remove(oldT2);
                _forward[t1] = t2;
                _reverse[t2] = t1;
            }
            else
            {
                // A new key may still collide with a value owned by another key, which this
                // rejects before any write.
                EnsureCanAssociate(t1, t2);
                _forward[t1] = t2;
                _reverse[t2] = t1;
            }
        }

        private void SetReverse(T2 t2, T1 t1)
        {
            // Mirror of SetForward with roles swapped; the same no-op, conflict and unlink rules
            // apply from the value side.
            if (_reverse.TryGetValue(t2, out var oldT1))
            {
                if (EqualityComparer<T1>.Default.Equals(oldT1, t1))
                    return;

                if (_forward.TryGetValue(t1, out var ownerOfNewT1)
                    && !EqualityComparer<T2>.Default.Equals(ownerOfNewT1, t2))
                    throw new ArgumentException("The key is already associated with a different value.");

                // Dropping the old key keeps the forward map from holding two keys that map to t2.
                _forward.Remove(oldT1);
                _reverse[t2] = t1;
                _forward[t1] = t2;
            }
            else
            {
                EnsureCanAssociate(t1, t2);
                _reverse[t2] = t1;
                _forward[t1] = t2;
            }
        }

        /// <summary>
        /// Throws only when either side is already paired with something else; an exact existing
        /// pair passes.
        /// </summary>
        private void EnsureCanAssociate(T1 t1, T2 t2)
        {
            if (_forward.TryGetValue(t1, out var existingT2)
                && !EqualityComparer<T2>.Default.Equals(existingT2, t2))
                throw new ArgumentException("Key already exists with a different value.");

            if (_reverse.TryGetValue(t2, out var existingT1)
                && !EqualityComparer<T1>.Default.Equals(existingT1, t1))
                throw new ArgumentException("Value already exists with a different key.");
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Enumeration follows the forward map, so pairs appear as (T1, T2).
        /// </summary>
        public IEnumerator<KeyValuePair<T1, T2>> GetEnumerator() => _forward.GetEnumerator();

        /// <summary>
        /// A read view over one of the two maps; writes go through the owner's setter so
        /// consistency rules still hold.
        /// </summary>
        public sealed class Indexer<T3, T4>
        {
            private readonly Dictionary<T3, T4> _view;
            private readonly Action<T3, T4> _setter;

            internal Indexer(Dictionary<T3, T4> view, Action<T3, T4> setter)
            {
                _view = view;
                _setter = setter;
            }

            public T4 this[T3 key]
            {
                get => _view[key];
                set => _setter(key, value);
            }

            public bool Contains(T3 key) => _view.ContainsKey(key);
            public bool TryGetValue(T3 key, out T4 value) => _view.TryGetValue(key, out value);

            public ICollection<T3> Keys => _view.Keys;
            public ICollection<T4> Values => _view.Values;
            public int Count => _view.Count;
        }
    }
}
