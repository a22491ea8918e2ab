using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Solverex.Base.Types
{
    /// <summary>
    /// Provides fully-qualified routines for <see cref="HashSet{T}"/>.
    /// </summary>
    public static class SetRoutines
    {
        /// <summary>
        /// Creates a new empty <see cref="HashSet{T}"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Create<T>()
        {
            return [];
        }

        /// <summary>
        /// Creates a new <see cref="HashSet{T}"/> with the specified capacity.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Create<T>(int capacity)
        {
            // A negative capacity makes the HashSet constructor throw.
            return new HashSet<T>(capacity);
        }

        /// <summary>
        /// Creates a new <see cref="HashSet{T}"/> with the specified equality comparer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Create<T>(IEqualityComparer<T>? comparer)
        {
            // A null comparer falls back to the default equality comparer for T.
            return new HashSet<T>(comparer);
        }

        /// <summary>
        /// Creates a new <see cref="HashSet{T}"/> from the supplied source sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Create<T>(IEnumerable<T> source)
        {
            ArgumentNullException.ThrowIfNull(source);
            // Duplicates in source are collapsed, so Count can be smaller than the sequence
            // length.
            return new HashSet<T>(source);
        }

        /// <summary>
        /// Creates a new <see cref="HashSet{T}"/> from the supplied source sequence and equality comparer.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Create<T>(IEnumerable<T> source, IEqualityComparer<T>? comparer)
        {
            ArgumentNullException.ThrowIfNull(source);
            return new HashSet<T>(source, comparer);
        }

        /// <summary>
        /// Creates a shallow clone of the supplied <see cref="HashSet{T}"/>.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Clone<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);
            // Passing the source comparer keeps the clone's notion of equality; without it a
            // case-insensitive set would be cloned with default equality.
            return new HashSet<T>(set, set.Comparer);
        }

        /// <summary>
        /// Gets the number of elements contained in the set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int Count<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);
            return set.Count;
        }

        /// <summary>
        /// Gets a value indicating whether the set is empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEmpty<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);
            return set.Count == 0;
        }

        /// <summary>
        /// Gets the equality comparer used by the set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IEqualityComparer<T> Comparer<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);
            return set.Comparer;
        }

        /// <summary>
        /// Adds an item to the set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Add<T>(HashSet<T> set, T item)
        {
            // Returns false when an equal item is already present, leaving the set unchanged.
            ArgumentNullException.ThrowIfNull(set);
            return set.Add(item);
        }

        /// <summary>
        /// Removes an item from the set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Remove<T>(HashSet<T> set, T item)
        {
            ArgumentNullException.ThrowIfNull(set);
            // Returns false when no equal item was found.
            return set.Remove(item);
        }

        /// <summary>
        /// Determines whether the set contains the specified item.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Contains<T>(HashSet<T> set, T item)
        {
            ArgumentNullException.ThrowIfNull(set);
            return set.Contains(item);
        }

        /// <summary>
        /// Removes all items from the set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void Clear<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);
            set.Clear();
        }

        /// <summary>
        /// Returns a new set containing the union of both sets.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Union<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);

            // Copy first so the input set is never modified; each set operation below works on its
            // own copy and keeps the left operand's comparer.
            var result = new HashSet<T>(set, set.Comparer);
            // Items of other are matched with set's comparer, not any comparer other may have.
            result.UnionWith(other);
            return result;
        }

        /// <summary>
        /// Returns a new set containing the intersection of both sets.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Intersect<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);

            var result = new HashSet<T>(set, set.Comparer);
            // Example: {1,2,3} intersected with [2,3,4] gives {2,3}; an empty other gives an empty
            // result.
            result.IntersectWith(other);
            return result;
        }

        /// <summary>
        /// Returns a new set containing the difference of both sets.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> Except<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);

            var result = new HashSet<T>(set, set.Comparer);
            // Example: {1,2,3} except [2,4] gives {1,3}.
            result.ExceptWith(other);
            return result;
        }

        /// <summary>
        /// Returns a new set containing the symmetric difference of both sets.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static HashSet<T> SymmetricExcept<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);

            var result = new HashSet<T>(set, set.Comparer);
            // Example: {1,2,3} symmetric-except [3,4] gives {1,2,4}; duplicates in other count
            // once.
            result.SymmetricExceptWith(other);
            return result;
        }

        /// <summary>
        /// Determines whether the set is a subset of another sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSubsetOf<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);
            // An empty set is a subset of every sequence, including an empty one.
            return set.IsSubsetOf(other);
        }

        /// <summary>
        /// Determines whether the set is a superset of another sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSupersetOf<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);
            return set.IsSupersetOf(other);
        }

        /// <summary>
        /// Determines whether the set overlaps another sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Overlaps<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);
            return set.Overlaps(other);
        }

        /// <summary>
        /// Determines whether the set contains exactly the same elements as another sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool SetEquals<T>(HashSet<T> set, IEnumerable<T> other)
        {
            ArgumentNullException.ThrowIfNull(set);
            ArgumentNullException.ThrowIfNull(other);
            // Duplicates and order in other are ignored; only membership under set's comparer
            // counts.
            return set.SetEquals(other);
        }

        /// <summary>
        /// Converts the set to an array.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T[] ToArray<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);

            // Returns the shared empty array rather than allocating one per call, so callers must
            // not rely on getting a distinct instance.
            if (set.Count == 0)
            {
                return Array.Empty<T>();
            }

            var array = new T[set.Count];
            // Element order follows the set's enumeration order, which is not guaranteed to match
            // insertion order.
            set.CopyTo(array);
            return array;
        }

        /// <summary>
        /// Converts the set to a list.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static List<T> ToList<T>(HashSet<T> set)
        {
            ArgumentNullException.ThrowIfNull(set);
            return new List<T>(set);
        }
    }
}
