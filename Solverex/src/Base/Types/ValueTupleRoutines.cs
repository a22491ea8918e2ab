/*
 * Groups helpers for System.ValueTuple values: typed Create overloads for zero to eight items,
 * type tests, and untyped access, formatting, hashing, equality and ordering over boxed tuples.
 * Untyped accessors go through AsTuple, which requires the object to implement ITuple and throws
 * otherwise. The structural methods instead require IStructuralEquatable or IStructuralComparable
 * on the left operand only. The generic Equals and Compare work on unboxed tuples through their
 * own IEquatable and IComparable implementations.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Solverex.Base.Types
{
  public static class ValueTupleRoutines
  {
    public static ValueTuple Create()
    {
      return ValueTuple.Create();
    }

    public static ValueTuple<T1> Create<T1>(T1 item1)
    {
      return ValueTuple.Create(item1);
    }

    public static (T1, T2) Create<T1, T2>(T1 item1, T2 item2)
    {
      return ValueTuple.Create(item1, item2);
    }

    public static (T1, T2, T3) Create<T1, T2, T3>(T1 item1, T2 item2, T3 item3)
    {
      return ValueTuple.Create(item1, item2, item3);
    }

    public static (T1, T2, T3, T4) Create<T1, T2, T3, T4>(T1 item1, T2 item2, T3 item3, T4 item4)
    {
      return ValueTuple.Create(item1, item2, item3, item4);
    }

    public static (T1, T2, T3, T4, T5) Create<T1, T2, T3, T4, T5>(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5)
    {
      return ValueTuple.Create(item1, item2, item3, item4, item5);
    }

    public static (T1, T2, T3, T4, T5, T6) Create<T1, T2, T3, T4, T5, T6>(
      T1 item1,
      T2 item2,
      T3 item3,
      T4 item4,
      T5 item5,
      T6 item6)
    {
      return ValueTuple.Create(item1, item2, item3, item4, item5, item6);
    }

    public static (T1, T2, T3, T4, T5, T6, T7) Create<T1, T2, T3, T4, T5, T6, T7>(
      T1 item1,
      T2 item2,
      T3 item3,
      T4 item4,
      T5 item5,
      T6 item6,
      T7 item7)
    {
      return ValueTuple.Create(item1, item2, item3, item4, item5, item6, item7);
    }

    public static ValueTuple<T1, T2, T3, T4, T5, T6, T7, ValueTuple<T8>> Create<T1, T2, T3, T4, T5, T6, T7, T8>(
      T1 item1,
      T2 item2,
      T3 item3,
      T4 item4,
      T5 item5,
      T6 item6,
      T7 item7,
      T8 item8)
    {
      // Eight items do not fit in one ValueTuple, so the eighth goes into a nested ValueTuple<T8>
      // held in the Rest field.
      return ValueTuple.Create(item1, item2, item3, item4, item5, item6, item7, item8);
    }

    public static bool IsTuple(object? value)
    {
      // The reference System.Tuple types also implement ITuple, so they pass this test as well.
      return value is System.Runtime.CompilerServices.ITuple;
    }

    public static bool IsTupleType(Type? type)
    {
      if (type is null)
      {
        return false;
      }

      // The non-generic zero-item ValueTuple has no generic definition, so it is matched on its
      // own.
      if (type == typeof(ValueTuple))
      {
        return true;
      }

      if (!type.IsGenericType)
      {
        return false;
      }

      Type definition = type.GetGenericTypeDefinition();

      // Only the definition is compared, so the eight-arity type matches whatever its Rest
      // argument is.
      return definition == typeof(ValueTuple<>)
        || definition == typeof(ValueTuple<,>)
        || definition == typeof(ValueTuple<,,>)
        || definition == typeof(ValueTuple<,,,>)
        || definition == typeof(ValueTuple<,,,,>)
        || definition == typeof(ValueTuple<,,,,,>)
        || definition == typeof(ValueTuple<,,,,,,>)
        || definition == typeof(ValueTuple<,,,,,,,>);
    }

    public static int Length(object tuple)
    {
      return AsTuple(tuple).Length;
    }

    public static object? Get(object tuple, int index)
    {
      ITuple resolvedTuple = AsTuple(tuple);
      // The ITuple indexer throws IndexOutOfRangeException when the index is out of range; TryGet
      // returns false in that case instead.
      return resolvedTuple[index];
    }

    public static object?[] ToArray(object tuple)
    {
      ITuple resolvedTuple = AsTuple(tuple);
      object?[] values = new object?[resolvedTuple.Length];

      for (int i = 0; i < values.Length; i++)
      {
        values[i] = resolvedTuple[i];
      }

      return values;
    }

    public static string Format(object tuple)
    {
      // ValueTuple.ToString formats items as (a, b); a null ToString result becomes an empty
      // string.
      return AsTuple(tuple).ToString() ?? string.Empty;
    }

    public static int Hash(object? tuple)
    {
      // Unlike the other untyped helpers, this makes no tuple check and accepts null, which hashes
      // to 0.
      return tuple?.GetHashCode() ?? 0;
    }

    public static int StructuralHash(object? tuple, IEqualityComparer comparer)
    {
      if (comparer is null)
      {
        throw new ArgumentNullException(nameof(comparer));
      }

      if (tuple is not IStructuralEquatable structuralEquatable)
      {
        throw CreateNotTupleException(nameof(tuple));
      }

      return structuralEquatable.GetHashCode(comparer);
    }

    public static bool Equals<TTuple>(TTuple left, TTuple right)
      where TTuple : struct, IEquatable<TTuple>
    {
      return left.Equals(right);
    }

    public static bool StructuralEquals(object? left, object? right, IEqualityComparer comparer)
    {
      if (comparer is null)
      {
        throw new ArgumentNullException(nameof(comparer));
      }

      if (left is not IStructuralEquatable structuralEquatable)
      {
        throw CreateNotTupleException(nameof(left));
      }

      // Only left is checked; right may be any object, including null, and the tuple's own
      // structural Equals decides the result.
      return structuralEquatable.Equals(right, comparer);
    }

    public static int Compare<TTuple>(TTuple left, TTuple right)
      where TTuple : struct, IComparable<TTuple>
    {
      return left.CompareTo(right);
    }

    public static int StructuralCompare(object? left, object? right, IComparer comparer)
    {
      if (comparer is null)
      {
        throw new ArgumentNullException(nameof(comparer));
      }

      if (left is not IStructuralComparable structuralComparable)
      {
        throw CreateNotTupleException(nameof(left));
      }

      return structuralComparable.CompareTo(right, comparer);
    }

    public static int CompareObjects(object? left, object? right)
    {
      // Reference equality comes first, so the same instance or two nulls give 0. Two separate
      // boxes holding equal values are not == and go on to CompareTo.
      if (left == right)
      {
        return 0;
      }

      if (left is null)
      {
        // A null left sorts before anything; a null right is left for CompareTo to handle.
        return -1;
      }

      if (left is IComparable comparableLeft)
      {
        return comparableLeft.CompareTo(right);
      }

      throw new ArgumentException("Value does not support comparison.", nameof(left));
    }

    public static void ValidateTuple(object tuple)
    {
      _ = AsTuple(tuple);
    }

    public static bool TryGet(object tuple, int index, out object? value)
    {
      // The uint casts fold the negative check into one test: index -1 becomes a huge unsigned
      // value and fails just like index >= Length. Null and non-tuple values also return false
      // instead of throwing.
      if (tuple is not System.Runtime.CompilerServices.ITuple resolvedTuple || (uint)index >= (uint)resolvedTuple.Length)
      {
        value = null;
        return false;
      }

      value = resolvedTuple[index];
      return true;
    }

    private static System.Runtime.CompilerServices.ITuple AsTuple(object? tuple)
    {
      // Null gets ArgumentNullException, while a non-null value that is not a tuple gets
      // ArgumentException.
      if (tuple is null)
      {
        throw new ArgumentNullException(nameof(tuple));
      }

      if (tuple is not System.Runtime.CompilerServices.ITuple resolvedTuple)
      {
        throw CreateNotTupleException(nameof(tuple));
      }

      return resolvedTuple;
    }

    private static ArgumentException CreateNotTupleException(string paramName)
    {
      return new ArgumentException("Value must be a System.ValueTuple instance.", paramName);
    }
  }
}
