/*
 * Static pass-through helpers over List<T> for creation, capacity control, indexed access,
 * insertion and removal, searching, copying, sorting and iteration, each taking the list as an
 * argument. Nearly every method first rejects a null list, and a null delegate, array or source
 * sequence where one is taken, with ArgumentNullException, then calls the matching List<T> member.
 * Index and range checks are left to List<T>, except in the Try methods, which test bounds
 * themselves and report failure through their bool result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Solverex.Base.Types
{
    /// <summary>
    /// Mutating methods change the caller's list in place, while Clone, GetRange, Slice, ConvertAll
    /// and Create(source) return new lists.
    /// </summary>
    public static class ListRoutines
    {
        public static List<T> Create<T>()
        {
            return new List<T>();
        }

        public static List<T> Create<T>(int capacity)
        {
            // Negative capacities are rejected before construction; zero is allowed.
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            return new List<T>(capacity);
        }

        public static List<T> Create<T>(IEnumerable<T> source)
        {
            ArgumentNullException.ThrowIfNull(source);
            // Copies the sequence once, so later changes to source are not reflected in the new
            // list.
            return new List<T>(source);
        }

        public static int Count<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.Count;
        }

        public static int Capacity<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.Capacity;
        }

        public static bool IsEmpty<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.Count == 0;
        }

        public static int EnsureCapacity<T>(List<T> list, int capacity)
        {
            ArgumentNullException.ThrowIfNull(list);
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            // Returns the capacity after any growth, which is at least the request and may exceed
            // it; nothing is reallocated if the list is already large enough.
            return list.EnsureCapacity(capacity);
        }

        public static void SetCapacity<T>(List<T> list, int capacity)
        {
            ArgumentNullException.ThrowIfNull(list);
            if (capacity < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity));
            }
            // List<T> throws ArgumentOutOfRangeException when capacity is below Count, so this
            // never drops elements.
            list.Capacity = capacity;
        }

        public static void TrimExcess<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            // List<T> only trims when the list is well under capacity, so Capacity may stay
            // unchanged.
            list.TrimExcess();
        }

        public static T Get<T>(List<T> list, int index)
        {
            ArgumentNullException.ThrowIfNull(list);
            // An out-of-range index throws ArgumentOutOfRangeException from the indexer; TryGet
            // tests the bounds instead.
            return list[index];
        }

        public static bool TryGet<T>(List<T> list, int index, out T value)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Casting to uint turns a negative index into a huge value, so one comparison rejects
            // both negatives and indexes at or past Count: -1 becomes 4294967295.
            if ((uint)index < (uint)list.Count)
            {
                value = list[index];
                return true;
            }
            // On failure the out value is default, which is null for reference types and zero for
            // numeric ones.
            value = default!;
            return false;
        }

        public static void Set<T>(List<T> list, int index, T value)
        {
            ArgumentNullException.ThrowIfNull(list);
            list[index] = value;
        }

        public static T First<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            if (list.Count == 0)
            {
                // An empty list throws InvalidOperationException rather than an index error.
                throw new InvalidOperationException("List is empty.");
            }
            return list[0];
        }

        public static T Last<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            if (list.Count == 0)
            {
                throw new InvalidOperationException("List is empty.");
            }
            // ^1 addresses index Count - 1.
            return list[^1];
        }

        public static bool TryFirst<T>(List<T> list, out T value)
        {
            ArgumentNullException.ThrowIfNull(list);
            if (list.Count > 0)
            {
                value = list[0];
                return true;
            }
            value = default!;
            return false;
        }

        public static bool TryLast<T>(List<T> list, out T value)
        {
            ArgumentNullException.ThrowIfNull(list);
            if (list.Count > 0)
            {
                value = list[^1];
                return true;
            }
            value = default!;
            return false;
        }

        public static void Add<T>(List<T> list, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            // When Count reaches Capacity the backing array grows, so a single Add may reallocate.
            list.Add(item);
        }

        public static void AddRange<T>(List<T> list, IEnumerable<T> items)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(items);
            list.AddRange(items);
        }

        public static void Insert<T>(List<T> list, int index, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            // index may equal Count, which appends; anything past it throws.
            list.Insert(index, item);
        }

        public static void InsertRange<T>(List<T> list, int index, IEnumerable<T> items)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(items);
            list.InsertRange(index, items);
        }

        public static bool Remove<T>(List<T> list, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Removes only the first element equal under EqualityComparer<T>.Default and returns
            // false if none matched.
            return list.Remove(item);
        }

        public static void RemoveAt<T>(List<T> list, int index)
        {
            ArgumentNullException.ThrowIfNull(list);
            list.RemoveAt(index);
        }

        public static void RemoveRange<T>(List<T> list, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Removes count elements starting at index and throws ArgumentException if that range
            // runs past the end.
            list.RemoveRange(index, count);
        }

        public static int RemoveAll<T>(List<T> list, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            // Returns how many elements were removed; the rest keep their order.
            return list.RemoveAll(match);
        }

        public static void Clear<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            list.Clear();
        }

        public static bool Contains<T>(List<T> list, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.Contains(item);
        }

        public static int IndexOf<T>(List<T> list, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Returns -1 when the item is absent.
            return list.IndexOf(item);
        }

        public static int IndexOf<T>(List<T> list, T item, int index)
        {
            ArgumentNullException.ThrowIfNull(list);
            // The search starts at index and runs to the end.
            return list.IndexOf(item, index);
        }

        public static int IndexOf<T>(List<T> list, T item, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Searches only the count elements starting at index.
            return list.IndexOf(item, index, count);
        }

        public static int LastIndexOf<T>(List<T> list, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Scans from the end, returning the highest matching index or -1.
            return list.LastIndexOf(item);
        }

        public static int FindIndex<T>(List<T> list, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            return list.FindIndex(match);
        }

        public static int FindIndex<T>(List<T> list, int startIndex, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            return list.FindIndex(startIndex, match);
        }

        public static int FindIndex<T>(List<T> list, int startIndex, int count, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            return list.FindIndex(startIndex, count, match);
        }

        public static T? Find<T>(List<T> list, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            // Returns default(T) on no match, so for a List<int> a missing match and a matching 0
            // both give 0; FindIndex tells them apart.
            return list.Find(match);
        }

        public static T? FindLast<T>(List<T> list, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            return list.FindLast(match);
        }

        public static bool Exists<T>(List<T> list, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            return list.Exists(match);
        }

        public static bool TrueForAll<T>(List<T> list, Predicate<T> match)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(match);
            // An empty list gives true, since no element fails the predicate.
            return list.TrueForAll(match);
        }

        public static T[] ToArray<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.ToArray();
        }

        public static List<T> Clone<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Shallow copy: the new list is independent, but reference-type elements are shared
            // with the source.
            return new List<T>(list);
        }

        public static List<T> GetRange<T>(List<T> list, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.GetRange(index, count);
        }

        public static List<T> Slice<T>(List<T> list, int start, int length)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Same as GetRange with start and length; the result is a new list, so edits to it do
            // not reach the source.
            return list.GetRange(start, length);
        }

        public static List<TOut> ConvertAll<TIn, TOut>(List<TIn> list, Converter<TIn, TOut> converter)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(converter);
            // Builds a new list of the same length, converting elements in order.
            return list.ConvertAll(converter);
        }

        public static ReadOnlyCollection<T> AsReadOnly<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            // The wrapper is a live view: later changes to list show through it, but the wrapper
            // itself cannot change the list.
            return list.AsReadOnly();
        }

        public static void CopyTo<T>(List<T> list, T[] array)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(array);
            // Throws ArgumentException if array is shorter than Count.
            list.CopyTo(array);
        }

        public static void CopyTo<T>(List<T> list, T[] array, int arrayIndex)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(array);
            list.CopyTo(array, arrayIndex);
        }

        public static void CopyTo<T>(List<T> list, int index, T[] array, int arrayIndex, int count)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(array);
            // Copies count elements beginning at index in the list to positions beginning at
            // arrayIndex in the array.
            list.CopyTo(index, array, arrayIndex, count);
        }

        public static void Reverse<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            list.Reverse();
        }

        public static void Reverse<T>(List<T> list, int index, int count)
        {
            ArgumentNullException.ThrowIfNull(list);
            list.Reverse(index, count);
        }

        public static void Sort<T>(List<T> list)
        {
            ArgumentNullException.ThrowIfNull(list);
            // Uses Comparer<T>.Default, so T must be comparable or InvalidOperationException is
            // thrown; the sort is not stable, so equal elements may swap places.
            list.Sort();
        }

        public static void Sort<T>(List<T> list, IComparer<T> comparer)
        {
            ArgumentNullException.ThrowIfNull(list);
            // A null comparer is not rejected here; List<T> then falls back to the default
            // comparer.
            list.Sort(comparer);
        }

        public static void Sort<T>(List<T> list, int index, int count, IComparer<T> comparer)
        {
            ArgumentNullException.ThrowIfNull(list);
            list.Sort(index, count, comparer);
        }

        public static void Sort<T>(List<T> list, Comparison<T> comparison)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(comparison);
            // Unlike the comparer overloads, a null comparison is rejected up front.
            list.Sort(comparison);
        }

        public static int BinarySearch<T>(List<T> list, T item)
        {
            ArgumentNullException.ThrowIfNull(list);
            // The list must already be sorted by the same ordering. A miss returns the bitwise
            // complement of the insertion point: searching [1, 3, 5] for 4 gives ~2, which is -3.
            return list.BinarySearch(item);
        }

        public static int BinarySearch<T>(List<T> list, T item, IComparer<T> comparer)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.BinarySearch(item, comparer);
        }

        public static int BinarySearch<T>(List<T> list, int index, int count, T item, IComparer<T> comparer)
        {
            ArgumentNullException.ThrowIfNull(list);
            return list.BinarySearch(index, count, item, comparer);
        }

        public static void ForEach<T>(List<T> list, Action<T> action)
        {
            ArgumentNullException.ThrowIfNull(list);
            ArgumentNullException.ThrowIfNull(action);
            // Adding or removing elements inside action makes List<T> throw
            // InvalidOperationException.
            list.ForEach(action);
        }
    }
}
