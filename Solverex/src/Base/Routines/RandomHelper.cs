/*
 * Provides random picks and numbers: uniform and weighted choice from lists, doubles and integers
 * in ranges, seeded generators, and deterministic integer hashes for coordinates. Most methods
 * come in pairs, where the overload without a Random forwards to one shared static generator.
 * Callers wanting repeatable results pass a generator built by FromSeed. RandomElement draws from
 * Random.Shared instead. The hash methods use no generator and return the same output for the same
 * input.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Solverex.Base.Routines
{
    public static class RandomHelper
    {
        /// <summary>
        /// Shared by every overload that takes no Random; RandomElement does not use it.
        /// </summary>
        private static readonly Random _random = new Random();

        public static TType From<TType>(IList<TType> items)
        {
            return From(items, _random);
        }

        public static TType From<TType>(IList<TType> items, Random random)
        {
            // The index is uniform over 0 to Count-1; an empty list yields index 0, which is out
            // of range.
            return items[random.Next(items.Count())];
        }

        public static TType FromWithWeights<TType>(IList<(TType item, double weight)> items)
        {
            return FromWithWeights(items, _random);
        }

        public static TType FromWithWeights<TType>(IList<(TType item, double weight)> items, Random random)
        {
            // Draws a number in [0, total weight).
            double weightedRandomNumber = Next(items.Sum(i => i.weight), random);

            // Walks the items in ascending weight, adding each weight to a running total, and
            // returns the first item whose total exceeds the draw, so each item is chosen in
            // proportion to its weight. Example: weights A=1 and B=3 give a total of 4; a draw of
            // 2.5 passes A (total 1) and stops at B (total 4).
            IOrderedEnumerable<(TType item, double weight)> sortedItems = items.OrderBy(i => i.weight);

            double weight = 0;
            foreach (var item in sortedItems)
            {
                weight += item.weight;
                if (weightedRandomNumber < weight)
                {
                    return item.item;
                }
            }

            // Reached when no running total exceeds the draw, as with an empty list or all weights
            // zero (the draw is 0, and 0 < 0 is false).
            throw new ApplicationException("Algorithm error.");
        }

        public static double Next(double maxValue)
        {
            return Next(maxValue, _random);
        }

        public static double Next(double maxValue, Random random)
        {
            // The result lies in [0, maxValue).
            return random.NextDouble() * maxValue;
        }

        public static double Range(double minValue, double maxValue)
        {
            return Range(minValue, maxValue, _random);
        }

        public static double Range(double minValue, double maxValue, Random random)
        {
            // Scales [0, 1) onto [minValue, maxValue).
            return (random.NextDouble() * (maxValue - minValue)) + minValue;
        }

        public static int Range(int min, int max)
        {
            return Range(min, max, _random);
        }

        public static int Range(int min, int max, Random random)
        {
            // max is exclusive, as in Random.Next.
            return random.Next(min, max);
        }

        public static long Range(long min, long max)
        {
            return Range(min, max, _random);
        }

        public static long Range(long min, long max, Random random)
        {
            return random.NextInt64(min, max);
        }

        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            // If it's a list, we can index directly.
            if (source is IList<T> listSource)
            {
                if (listSource.Count == 0)
                {
                    throw new InvalidOperationException("Sequence contains no elements");
                }

                int index = Random.Shared.Next(listSource.Count);
                return listSource[index];
            }

            // Otherwise, use reservoir sampling.
            using (var enumerator = source.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    throw new InvalidOperationException("Sequence contains no elements");
                }

                T current = enumerator.Current;
                int count = 1;

                // Reservoir step: the k-th element replaces the current pick with probability 1/k,
                // so each of n elements ends up picked with probability 1/n; with three elements,
                // the third wins a third of the time.
                while (enumerator.MoveNext())
                {
                    count++;
                    // With probability 1/count, pick the next element.
                    if (Random.Shared.Next(count) == 0)
                    {
                        current = enumerator.Current;
                    }
                }

                return current;
            }
        }

        public static Random FromSeed(int seed)
        {
            return new Random(seed);
        }

        public static Random FromSeed(long seed)
        {
            // Folds the 64-bit seed into a 32-bit hash, so distinct long seeds can give identical
            // sequences.
            return new Random(seed.GetHashCode());
        }

        public static uint Hash(uint x)
        {
            // Alternating xor-shifts and multiplications spread each input bit across many output
            // bits.
            x ^= x >> 16;
            x *= 0x7feb352d;
            x ^= x >> 15;
            x *= 0x846ca68b;
            x ^= x >> 16;
            return x;
        }

        /// <summary>
        /// Addition binds tighter than xor, so x is xored with the sum of Hash(y) and the scaled
        /// seed before the outer hash; dividing the low 24 bits by 16777215 gives a value from 0 to
        /// 1 inclusive.
        /// </summary>
        public static float Hash01(int x, int y, int seed = 0)
        {
            // Combine the coordinates and seed into a 32-bit unsigned integer.
            uint h = Hash((uint)x ^ Hash((uint)y) + (uint)(seed * 374761393));

            // Normalize the lower 24 bits to a float value between 0 and 1.
            return (h & 0xFFFFFF) / 16777215f;
        }
    }
}
