/*
 * Generic wrappers over System.Enum that give graph code strongly typed access to an enum's names
 * and values, parsing, numeric conversion, formatting and bit-flag arithmetic. Lookup and parse
 * methods hand straight to Enum, and their variants differ mainly in whether they throw and
 * whether a value must match a declared member. FromValue does the numeric conversion, and
 * TryFromValue and TryFromDefinedValue build on it by turning its exceptions into false. The flag
 * helpers reduce both operands to a 64-bit pattern through ToUInt64, combine the bits, and rebuild
 * the enum with Enum.ToObject.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Solverex.Base.Types
{
    /// <summary>
    /// Runtime-facing helpers for enum-typed ports.
    ///
    /// Design intent:
    /// - keep these routines statically typed, so Solverex nodes can expose enum
    ///   ports directly instead of degrading to object;
    /// - delegate to native .NET enum operations whenever possible;
    /// - return empty string (not null) from GetName so graph nodes receive
    ///   predictable output values.
    /// </summary>
    public static class EnumRoutines
    {
        /// <summary>
        /// Takes the enum type at run time and returns its members as a boxed, non-generic Array;
        /// Enum.GetValues throws ArgumentException when enumType is not an enum.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Array GetEnumValues(Type enumType)
        {
            return Enum.GetValues(enumType);
        }

        /// <summary>
        /// Returns the underlying primitive type (e.g. byte/int/uint) for the enum.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Type GetUnderlyingType<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetUnderlyingType(typeof(TEnum));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string[] GetNames<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetNames<TEnum>();
        }

        /// <summary>
        /// Returns all enum values as a strongly typed array.
        /// Example: GetValues&lt;FruitKind&gt;() => [Apple, Banana, Orange].
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TEnum[] GetValues<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues<TEnum>();
        }

        /// <summary>
        /// The array from Enum.GetValues is returned as-is behind the read-only interface with no
        /// wrapper, so a cast back to TEnum[] can still write to it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static IReadOnlyList<TEnum> GetValueList<TEnum>() where TEnum : struct, Enum
        {
            return Enum.GetValues<TEnum>();
        }

        /// <summary>
        /// True only for a value equal to a declared member, so a combination such as A | B is
        /// false unless that combined value is itself declared.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDefined<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            return Enum.IsDefined(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsDefined<TEnum>(string name) where TEnum : struct, Enum
        {
            // Null or blank names return false here instead of reaching Enum.IsDefined, which
            // throws on null.
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Matches declared names exactly, including case, so "apple" is false for Apple even
            // though Parse ignores case by default.
            return Enum.IsDefined(typeof(TEnum), name);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetName<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            // Enum.GetName yields null when no member has the value, e.g. an undeclared (TEnum)42;
            // that case becomes an empty string.
            return Enum.GetName(value) ?? string.Empty;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string TryGetName<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            // Unlike GetName, passes that null through, so callers can tell a missing member apart
            // from a name.
            return Enum.GetName(value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TEnum Parse<TEnum>(string text, bool ignoreCase = true) where TEnum : struct, Enum
        {
            if (text is null)
            {
                throw new ArgumentNullException(nameof(text));
            }
            // Accepts a member name, a comma-separated list of names, or a number; a number parses
            // even with no matching member, so "42" gives (TEnum)42, while unmatched text throws
            // ArgumentException.
            return Enum.Parse<TEnum>(text, ignoreCase);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParse<TEnum>(string text, out TEnum value, bool ignoreCase = true) where TEnum : struct, Enum
        {
            return Enum.TryParse(text, ignoreCase, out value);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryParseDefined<TEnum>(string text, out TEnum value, bool ignoreCase = true) where TEnum : struct, Enum
        {
            if (!Enum.TryParse(text, ignoreCase, out value))
            {
                return false;
            }
            // Parsing alone accepts "42"; this check rejects it, though value still holds
            // (TEnum)42 when false is returned.
            return Enum.IsDefined(value);
        }

        /// <summary>
        /// Converts a number or numeric string to the enum by way of its underlying type, without
        /// checking that the result is a declared member; for a byte-backed enum the int 3 becomes
        /// (byte)3 and then TEnum 3.
        /// </summary>
        public static TEnum FromValue<TEnum>(object value) where TEnum : struct, Enum
        {
            if (value is null)
            {
                throw new ArgumentNullException(nameof(value));
            }

            Type enumType = typeof(TEnum);
            Type underlyingType = Enum.GetUnderlyingType(enumType);
            // ChangeType range-checks, so 300 for a byte-backed enum throws OverflowException
            // instead of wrapping, and a name such as "Apple" fails with FormatException.
            object converted = Convert.ChangeType(value, underlyingType, CultureInfo.InvariantCulture);
            return (TEnum)Enum.ToObject(enumType, converted);
        }

        public static bool TryFromValue<TEnum>(object value, out TEnum result) where TEnum : struct, Enum
        {
            // Assigned first so every false return leaves result at the zero value.
            result = default;
            if (value is null)
            {
                return false;
            }

            // Any exception from FromValue becomes false; result is only overwritten after a
            // successful conversion.
            try
            {
                result = FromValue<TEnum>(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool TryFromDefinedValue<TEnum>(object value, out TEnum result) where TEnum : struct, Enum
        {
            if (!TryFromValue<TEnum>(value, out result))
            {
                return false;
            }

            // When this returns false, result still holds the converted but undeclared value, not
            // default.
            return Enum.IsDefined(result);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string Format<TEnum>(TEnum value, string format) where TEnum : struct, Enum
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                throw new ArgumentException("Format is required.", nameof(format));
            }

            // Enum.Format accepts G, D, X and F in either case and throws FormatException for
            // anything else; "D" gives the number, "X" hexadecimal digits.
            return Enum.Format(typeof(TEnum), value, format);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool HasFlag<TEnum>(TEnum value, TEnum flag) where TEnum : struct, Enum
        {
            ulong valueBits = ToUInt64(value);
            ulong flagBits = ToUInt64(flag);
            // True when every bit of flag is also set in value: 0b0110 with flag 0b0100 gives
            // 0b0100, which equals flag. A zero flag is always true.
            return (valueBits & flagBits) == flagBits;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TEnum AddFlag<TEnum>(TEnum value, TEnum flag) where TEnum : struct, Enum
        {
            ulong merged = ToUInt64(value) | ToUInt64(flag);
            return (TEnum)Enum.ToObject(typeof(TEnum), merged);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TEnum RemoveFlag<TEnum>(TEnum value, TEnum flag) where TEnum : struct, Enum
        {
            // Clears only the bits of flag: 0b0110 & ~0b0100 leaves 0b0010.
            ulong remainder = ToUInt64(value) & ~ToUInt64(flag);
            return (TEnum)Enum.ToObject(typeof(TEnum), remainder);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static TEnum ToggleFlag<TEnum>(TEnum value, TEnum flag) where TEnum : struct, Enum
        {
            ulong toggled = ToUInt64(value) ^ ToUInt64(flag);
            return (TEnum)Enum.ToObject(typeof(TEnum), toggled);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsZero<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            return ToUInt64(value) == 0UL;
        }

        /// <summary>
        /// Type.GetTypeCode on an enum type reports its underlying integer type, which picks the
        /// branch; an int-backed member of -1 becomes 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ulong ToUInt64<TEnum>(TEnum value) where TEnum : struct, Enum
        {
            // Every flag helper goes through this conversion. Members with negative values on
            // signed underlying types are sign-extended into 64-bit space.
            switch (Type.GetTypeCode(typeof(TEnum)))
            {
                case TypeCode.SByte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64:
                    return unchecked((ulong)Convert.ToInt64(value, CultureInfo.InvariantCulture));
                default:
                    return Convert.ToUInt64(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
