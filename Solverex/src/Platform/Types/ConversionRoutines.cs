using System.Globalization;
using System.Text;

namespace Solverex.Platform.Types;

public static class ConversionRoutines
{
    /// <summary>
    /// Converts an object to a specified primitive type.
    /// </summary>
    /// <typeparam name="T">Target type.</typeparam>
    /// <param name="input">Input object.</param>
    /// <returns>Converted value.</returns>
    public static T ConvertTo<T>(object input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Uses the current culture, unlike ToNumber, which uses the invariant culture. Null throws
        // rather than converting to default.
        return (T)Convert.ChangeType(input, typeof(T));
    }

    /// <summary>
    /// Converts a string to an integer.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Integer value.</returns>
    public static int StringToInt(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // The TryParse overloads here use the current culture, so "1.5" versus "1,5" depends on
        // the machine's locale.
        if (int.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid integer.");
    }

    /// <summary>
    /// Converts an integer to a string.
    /// </summary>
    /// <param name="input">Integer input.</param>
    /// <returns>String representation.</returns>
    public static string IntToString(int input)
    {
        // Formatting uses the current culture.
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a boolean.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Boolean value.</returns>
    public static bool StringToBool(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Accepts only "True" or "False" in any case, with surrounding whitespace allowed; "1" and
        // "yes" throw.
        if (bool.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid boolean.");
    }

    /// <summary>
    /// Converts a boolean to a string.
    /// </summary>
    /// <param name="input">Boolean input.</param>
    /// <returns>String representation.</returns>
    public static string BoolToString(bool input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a double.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Double value.</returns>
    public static double StringToDouble(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (double.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid double.");
    }

    /// <summary>
    /// Converts a double to a string.
    /// </summary>
    /// <param name="input">Double input.</param>
    /// <returns>String representation.</returns>
    public static string DoubleToString(double input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a byte.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Byte value.</returns>
    public static byte StringToByte(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (byte.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid byte.");
    }

    /// <summary>
    /// Converts a byte to a string.
    /// </summary>
    /// <param name="input">Byte input.</param>
    /// <returns>String representation.</returns>
    public static string ByteToString(byte input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Encodes a string to UTF-8 bytes.
    /// </summary>
    /// <param name="input">Input string.</param>
    /// <returns>Byte array.</returns>
    public static byte[] UTF8StringToBytes(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        return Encoding.UTF8.GetBytes(input);
    }

    /// <summary>
    /// Decodes UTF-8 bytes to a string.
    /// </summary>
    /// <param name="bytes">Input bytes.</param>
    /// <returns>Decoded string.</returns>
    public static string UTF8BytesToString(byte[] bytes)
    {
        // A null bytes array is not checked here.
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Converts a string to a long.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Long value.</returns>
    public static long StringToLong(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (long.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid long.");
    }

    /// <summary>
    /// Converts a long to a string.
    /// </summary>
    /// <param name="input">Long input.</param>
    /// <returns>String representation.</returns>
    public static string LongToString(long input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a character.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Character value.</returns>
    public static char StringToChar(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        // Exactly one UTF-16 code unit is accepted, so a surrogate-pair character such as an emoji
        // throws.
        if (input.Length == 1) return input[0];
        throw new FormatException("Input string is not a single character.");
    }

    /// <summary>
    /// Converts a character to a string.
    /// </summary>
    /// <param name="input">Character input.</param>
    /// <returns>String representation.</returns>
    public static string CharToString(char input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Splits text into lines.
    /// </summary>
    /// <param name="input">Input text.</param>
    /// <param name="ignoreEmptyLines">Flag to ignore empty lines.</param>
    /// <param name="trimEntries">Flag to trim line entries.</param>
    /// <returns>Array of lines.</returns>
    public static string[] StringToLines(string input, bool ignoreEmptyLines, bool trimEntries)
    {
        // Null or empty input gives an empty array rather than one empty line.
        if (string.IsNullOrEmpty(input)) return Array.Empty<string>();
        var opt = ignoreEmptyLines ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None;
        // "\r\n" is listed first so a Windows line break splits once and does not yield an extra
        // empty line.
        var lines = input.Split(new[] { "\r\n", "\n", "\r" }, opt);
        // Trimming happens after splitting, so whitespace-only lines survive as "" even when
        // ignoreEmptyLines is set.
        if (trimEntries) for (var i = 0; i < lines.Length; i++) lines[i] = lines[i].Trim();
        return lines;
    }

    /// <summary>
    /// Converts a string to a signed byte.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Signed byte value.</returns>
    public static sbyte StringToSignedByte(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (sbyte.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid sbyte.");
    }

    /// <summary>
    /// Converts a signed byte to a string.
    /// </summary>
    /// <param name="input">Signed byte input.</param>
    /// <returns>String representation.</returns>
    public static string SignedByteToString(sbyte input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a short.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Short value.</returns>
    public static short StringToShort(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (short.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid short.");
    }

    /// <summary>
    /// Converts a short to a string.
    /// </summary>
    /// <param name="input">Short input.</param>
    /// <returns>String representation.</returns>
    public static string ShortToString(short input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to an unsigned short.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Unsigned short value.</returns>
    public static ushort StringToUShort(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (ushort.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid ushort.");
    }

    /// <summary>
    /// Converts an unsigned short to a string.
    /// </summary>
    /// <param name="input">Unsigned short input.</param>
    /// <returns>String representation.</returns>
    public static string UShortToString(ushort input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to an unsigned integer.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Unsigned integer value.</returns>
    public static uint StringToUInt(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (uint.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid uint.");
    }

    /// <summary>
    /// Converts an unsigned integer to a string.
    /// </summary>
    /// <param name="input">Unsigned integer input.</param>
    /// <returns>String representation.</returns>
    public static string UIntToString(uint input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to an unsigned long.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Unsigned long value.</returns>
    public static ulong StringToULong(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (ulong.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid ulong.");
    }

    /// <summary>
    /// Converts an unsigned long to a string.
    /// </summary>
    /// <param name="input">Unsigned long input.</param>
    /// <returns>String representation.</returns>
    public static string ULongToString(ulong input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a float.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Float value.</returns>
    public static float StringToFloat(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (float.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid float.");
    }

    /// <summary>
    /// Converts a float to a string.
    /// </summary>
    /// <param name="input">Float input.</param>
    /// <returns>String representation.</returns>
    public static string FloatToString(float input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts a string to a decimal.
    /// </summary>
    /// <param name="input">String input.</param>
    /// <returns>Decimal value.</returns>
    public static decimal StringToDecimal(string input)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        if (decimal.TryParse(input, out var v)) return v;
        throw new FormatException("Input string is not a valid decimal.");
    }

    /// <summary>
    /// Converts a decimal to a string.
    /// </summary>
    /// <param name="input">Decimal input.</param>
    /// <returns>String representation.</returns>
    public static string DecimalToString(decimal input)
    {
        return input.ToString();
    }

    /// <summary>
    /// Converts an object to a signed byte.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Signed byte value.</returns>
    public static sbyte ToSignedByte(object value)
    {
        return ToNumber<sbyte>(value, "sbyte");
    }

    /// <summary>
    /// Converts an object to a byte.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Byte value.</returns>
    public static byte ToByte(object value)
    {
        return ToNumber<byte>(value, "byte");
    }

    /// <summary>
    /// Converts an object to a short.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Short value.</returns>
    public static short ToShort(object value)
    {
        return ToNumber<short>(value, "short");
    }

    /// <summary>
    /// Converts an object to an unsigned short.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Unsigned short value.</returns>
    public static ushort ToUShort(object value)
    {
        return ToNumber<ushort>(value, "ushort");
    }

    /// <summary>
    /// Converts an object to an integer.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Integer value.</returns>
    public static int ToInteger(object value)
    {
        return ToNumber<int>(value, "int");
    }

    /// <summary>
    /// Converts an object to an unsigned integer.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Unsigned integer value.</returns>
    public static uint ToUInteger(object value)
    {
        return ToNumber<uint>(value, "uint");
    }

    /// <summary>
    /// Converts an object to a long.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Long value.</returns>
    public static long ToLong(object value)
    {
        return ToNumber<long>(value, "long");
    }

    /// <summary>
    /// Converts an object to an unsigned long.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Unsigned long value.</returns>
    public static ulong ToULong(object value)
    {
        return ToNumber<ulong>(value, "ulong");
    }

    /// <summary>
    /// Converts an object to a float.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Float value.</returns>
    public static float ToFloat(object value)
    {
        return ToNumber<float>(value, "float");
    }

    /// <summary>
    /// Converts an object to a double.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Double value.</returns>
    public static double ToDouble(object value)
    {
        return ToNumber<double>(value, "double");
    }

    /// <summary>
    /// Converts an object to a decimal.
    /// </summary>
    /// <param name="value">Input object.</param>
    /// <returns>Decimal value.</returns>
    public static decimal ToDecimal(object value)
    {
        return ToNumber<decimal>(value, "decimal");
    }

    /// <summary>
    /// Object conversions are culture-independent, so string input must use '.' as the decimal
    /// separator.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// Shared object-to-number conversion. Cast failures are reported as FormatException, while
    /// overflow stays OverflowException with the type name added; the original exception is kept as
    /// the inner exception.
    /// </summary>
    private static TNumber ToNumber<TNumber>(object value, string typeName)
        where TNumber : struct, IConvertible
    {
        if (value == null) throw new ArgumentNullException(nameof(value));

        try
        {
            // Convert.ChangeType rounds fractional values to the nearest integer, with ties going
            // to the even value, for integral targets. For example, 2.5 becomes 2 and 3.5 becomes
            // 4.
            return (TNumber)Convert.ChangeType(value, typeof(TNumber), Culture);
        }
        catch (InvalidCastException castException)
        {
            throw new FormatException($"Value cannot be converted to {typeName}.", castException);
        }
        catch (FormatException formatException)
        {
            throw new FormatException($"Value is not a valid {typeName}.", formatException);
        }
        catch (OverflowException overflowException)
        {
            throw new OverflowException($"Value is outside the range of {typeName}.", overflowException);
        }
    }
}
