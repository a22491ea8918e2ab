/*
 * Reads process environment variables and converts their text to a requested type. GetVariable
 * throws when the variable is absent, while the two TryGetVariable overloads return a fallback
 * when it is absent, empty or whitespace. All three send the raw text through ConvertValue, which
 * unwraps Nullable<T> and wraps any conversion failure in an InvalidOperationException naming the
 * variable and its value. ConvertTo checks strings, booleans with aliases, enums, Guid, TimeSpan
 * and Uri before falling back to a TypeDescriptor converter and then Convert.ChangeType.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Solverex.Core.Helpers
{
    public static class EnvironmentVariableManager
    {
        public static T GetVariable<T>(string name)
        {
            string raw = Environment.GetEnvironmentVariable(name);
            // Only null counts as missing here, so a variable that is set but empty still goes on
            // to conversion, unlike in the Try overloads.
            if (raw == null) throw new InvalidOperationException($"Environment variable '{name}' was not found.");
            return ConvertValue<T>(raw, name);
        }

        public static T TryGetVariable<T>(string name, T defaultValue)
        {
            var raw = Environment.GetEnvironmentVariable(name);

            if (string.IsNullOrWhiteSpace(raw))
                return defaultValue;

            return ConvertValue<T>(raw, name);
        }

        public static T? TryGetVariable<T>(string name) where T : struct
        {
            var raw = Environment.GetEnvironmentVariable(name);

            // For a T? return type, default is null, so a missing variable gives null rather than
            // the zero value of T.
            if (string.IsNullOrWhiteSpace(raw))
                return default;

            return ConvertValue<T>(raw, name);
        }

        private static T ConvertValue<T>(string raw, string name)
        {
            Type type = typeof(T);
            // For T = int?, parsing uses int, and the boxed int result still casts to int? on the
            // next lines.
            var t = Nullable.GetUnderlyingType(type) ?? type;

            try
            {
                var value = ConvertTo(raw, t);
                return (T)value;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to convert environment variable '{name}' value '{raw}' to {type.Name}.", ex);
            }
        }

        private static object ConvertTo(string raw, Type type)
        {
            // Strings
            if (type == typeof(string)) return raw;

            // Bool (with common aliases)
            if (type == typeof(bool))
            {
                if (bool.TryParse(raw, out var b)) return b;

                // After trimming and lowercasing, " YES " becomes "yes" and gives true, while a
                // value such as "2" throws a FormatException that ConvertValue wraps.
                switch (raw.Trim().ToLowerInvariant())
                {
                    case "yes":
                    case "on":
                    case "1":
                    case "y":
                        return true;
                    case "no":
                    case "off":
                    case "0":
                    case "n":
                        return false;
                    default:
                        throw new FormatException("Invalid boolean value.");
                }
            }

            // Enums
            if (type.IsEnum)
                return Enum.Parse(type, raw, ignoreCase: true);

            // Special well-known types
            if (type == typeof(Guid)) return Guid.Parse(raw);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(raw, CultureInfo.InvariantCulture);
            if (type == typeof(Uri)) return new Uri(raw, UriKind.RelativeOrAbsolute);

            // TypeConverter (covers DateTime/DateOnly/TimeOnly, numerics, etc.)
            var converter = TypeDescriptor.GetConverter(type);
            // The invariant culture makes "1.5" parse the same way whatever the machine's regional
            // settings are.
            if (converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString(raw);

            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }
    }
}
