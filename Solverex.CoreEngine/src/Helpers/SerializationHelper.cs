/*
 * Turns primitives, strings, vectors, sizes and date/time values into byte arrays and back, using
 * BitConverter's machine byte order for numbers and UTF-8 for text. Each Serialize overload pairs
 * with a Get method that expects exactly the bytes it wrote, with no type tag, so reader and
 * writer must agree on the type. Only the nullable-string and string-array forms carry length
 * prefixes. Concatenate joins pieces, but every Get method reads from offset 0 of the array it is
 * handed, so a joined buffer must be split by known sizes before reading. The second part converts
 * between YAML and JSON, with a converter that turns YAML scalar text into typed values and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Numerics;
using Vector2D = Solverex.Multimedia.Types.Vector2D;

namespace Solverex.CoreEngine.Helpers
{
  public static partial class SerializationHelper
  {
    #region Serialization

    // primitives

    public static byte[] Serialize (string value)
    {
      // Plain UTF-8 bytes have no way to mark null, so null is rejected here and an empty string
      // becomes zero bytes; SerializeNullableString keeps the two apart.
      if (value == null)
      {
        throw new System.ArgumentException("Should not be used with nullable string!");
      }

      return Encoding.UTF8.GetBytes(value);
    }

    /// <summary>
    /// The layout is a 4-byte length prefix followed by UTF-8 bytes. A length of -1 marks null, and
    /// an empty string writes 0, so null and "" stay distinct. For example, "hi" becomes 6 bytes: 4
    /// for the length, then 'h' and 'i'.
    /// </summary>
    public static byte[] SerializeNullableString (string data)
    {
      // BinaryWriter writes the int prefix as 4 little-endian bytes whatever the machine order,
      // and BinaryReader in GetNullableString reads it the same way.
      using (MemoryStream memoryStream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(memoryStream))
      {
        if (data == null)
        {
          writer.Write(-1);
        }
        else
        {
          byte[] bytes = Encoding.UTF8.GetBytes(data);
          writer.Write(bytes.Length);
          writer.Write(bytes);
        }

        // ToArray copies only the bytes written, not the stream's spare capacity.
        return memoryStream.ToArray();
      }
    }

    public static string GetNullableString (byte[] bytes)
    {
      using (MemoryStream memoryStream = new MemoryStream(bytes))
      using (BinaryReader reader = new BinaryReader(memoryStream))
      {
        // Any negative prefix, not only the -1 that SerializeNullableString writes, is read as
        // null.
        int length = reader.ReadInt32();
        if (length < 0)
        {
          // null
          return null;
        }
        else
        {
          // ReadBytes returns fewer bytes rather than throwing when the array ends early, so a
          // truncated input yields a shorter string.
          byte[] stringBytes = reader.ReadBytes(length);
          return Encoding.UTF8.GetString(stringBytes);
        }
      }
    }


    /// <summary>
    /// Widths are fixed by type: bool 1 byte, char 2, int 4, double 8, in the machine's byte order;
    /// the matching Get methods read from index 0 and ignore any extra bytes.
    /// </summary>
    public static byte[] Serialize (bool value) => BitConverter.GetBytes(value);
    public static byte[] Serialize (char value) => BitConverter.GetBytes(value);
    public static byte[] Serialize (int value) => BitConverter.GetBytes(value);
    public static byte[] Serialize (double value) => BitConverter.GetBytes(value);

    // structural

    public static byte[] Serialize (Vector2D value)
    {
      // X bytes come first, then Y bytes of the same width, so GetVector2D can split the array at
      // Length / 2.
      byte[] xBytes = BitConverter.GetBytes(value.X);
      byte[] yBytes = BitConverter.GetBytes(value.Y);
      byte[] combinedBytes = new byte[xBytes.Length + yBytes.Length];
      System.Buffer.BlockCopy(xBytes, 0, combinedBytes, 0, xBytes.Length);
      System.Buffer.BlockCopy(yBytes, 0, combinedBytes, xBytes.Length, yBytes.Length);
      return combinedBytes;
    }

    /// <summary>
    /// Two floats give 8 bytes, X at 0 and Y at 4, which is where GetVector2 splits at half the
    /// length.
    /// </summary>
    public static byte[] Serialize (Vector2 value)
    {
      byte[] xBytes = BitConverter.GetBytes(value.X);
      byte[] yBytes = BitConverter.GetBytes(value.Y);
      byte[] combinedBytes = new byte[xBytes.Length + yBytes.Length];
      System.Buffer.BlockCopy(xBytes, 0, combinedBytes, 0, xBytes.Length);
      System.Buffer.BlockCopy(yBytes, 0, combinedBytes, xBytes.Length, yBytes.Length);
      return combinedBytes;
    }

    /// <summary>
    /// Width and Height are ints, so the result is 8 bytes and GetSize splits it at offset 4.
    /// </summary>
    public static byte[] Serialize (Size value)
    {
      byte[] widthBytes = BitConverter.GetBytes(value.Width);
      byte[] heightBytes = BitConverter.GetBytes(value.Height);
      byte[] combinedBytes = new byte[widthBytes.Length + heightBytes.Length];
      System.Buffer.BlockCopy(widthBytes, 0, combinedBytes, 0, widthBytes.Length);
      System.Buffer.BlockCopy(heightBytes, 0, combinedBytes, widthBytes.Length, heightBytes.Length);
      return combinedBytes;
    }

    /// <summary>
    /// Layout is a 4-byte count, then for each string a 4-byte byte length and its UTF-8 bytes. For
    /// ["a", "bc"] the size is 4 + 2 * 4 + 3 = 15 bytes.
    /// </summary>
    public static byte[] Serialize (string[] value)
    {
      byte[][] byteArrays = value.Select(v => Encoding.UTF8.GetBytes(v)).ToArray();

      byte[] combinedBytes = new byte[4 + (byteArrays.Length * 4) + byteArrays.Sum(b => b.Length)]; // 4 bytes for the length of the array
      System.Buffer.BlockCopy(BitConverter.GetBytes(value.Length), 0, combinedBytes, 0, 4);

      int position = 4;

      for (int i = 0; i < value.Length; i++)
      {
        // Each length goes at position and the text right after it at position + 4. For ["a",
        // "bc"]: "a" has its length at 4..7 and its byte at 8, so position becomes 9; "bc" has its
        // length at 9..12 and its bytes at 13..14.
        System.Buffer.BlockCopy(BitConverter.GetBytes(byteArrays[i].Length), 0, combinedBytes, position, 4);
        System.Buffer.BlockCopy(byteArrays[i], 0, combinedBytes, 4 + position, byteArrays[i].Length);
        position += 4 + byteArrays[i].Length;
      }

      return combinedBytes;
    }

    // references

    public static byte[] Serialize (System.DateTime dateTime) => Serialize(dateTime.ToString("O"));
    /// <summary>
    /// DateOnly.ToString() with no format uses the current culture's short date pattern, and
    /// GetDateOnly parses with the current culture, so both ends need the same culture. DateTime
    /// and TimeOnly use the "O" round-trip pattern instead.
    /// </summary>
    public static byte[] Serialize (System.DateOnly dateOnly) => Serialize(dateOnly.ToString());
    public static byte[] Serialize (System.TimeOnly timeOnly) => Serialize(timeOnly.ToString("O"));
    
    /// <summary>
    /// Three floats give 12 bytes, X at 0, Y at 4 and Z at 8, the fixed offsets GetVector3 reads.
    /// </summary>
    public static byte[] Serialize (System.Numerics.Vector3 value)
    {
      byte[] xBytes = BitConverter.GetBytes(value.X);
      byte[] yBytes = BitConverter.GetBytes(value.Y);
      byte[] zBytes = BitConverter.GetBytes(value.Z);
      byte[] combinedBytes = new byte[xBytes.Length + yBytes.Length + zBytes.Length];
      System.Buffer.BlockCopy(xBytes, 0, combinedBytes, 0, xBytes.Length);
      System.Buffer.BlockCopy(yBytes, 0, combinedBytes, xBytes.Length, yBytes.Length);
      System.Buffer.BlockCopy(zBytes, 0, combinedBytes, xBytes.Length + yBytes.Length, zBytes.Length);
      return combinedBytes;
    }

    /// <summary>
    /// GetVector3d reads three doubles at 0, 8 and 16, so it matches this layout only when each
    /// component takes 8 bytes.
    /// </summary>
    public static byte[] Serialize (Solverex.Mathematics.Vector.Vector3d value)
    {
      byte[] xBytes = BitConverter.GetBytes(value.X);
      byte[] yBytes = BitConverter.GetBytes(value.Y);
      byte[] zBytes = BitConverter.GetBytes(value.Z);
      byte[] combinedBytes = new byte[xBytes.Length + yBytes.Length + zBytes.Length];
      System.Buffer.BlockCopy(xBytes, 0, combinedBytes, 0, xBytes.Length);
      System.Buffer.BlockCopy(yBytes, 0, combinedBytes, xBytes.Length, yBytes.Length);
      System.Buffer.BlockCopy(zBytes, 0, combinedBytes, xBytes.Length + yBytes.Length, zBytes.Length);
      return combinedBytes;
    }

    #endregion

    #region Deserialization

    // primitives

    public static string GetString (byte[] bytes) => Encoding.UTF8.GetString(bytes);
    /// <summary>
    /// The char comes back boxed as object, so callers must cast it.
    /// </summary>
    public static object GetChar (byte[] bytes) => BitConverter.ToChar(bytes);
    public static bool GetBool (byte[] bytes) => BitConverter.ToBoolean(bytes);
    public static int GetInt (byte[] bytes) => BitConverter.ToInt32(bytes);
    public static double GetDouble (byte[] bytes) => BitConverter.ToDouble(bytes);

    // structural

    public static Vector2D GetVector2D (byte[] bytes) => new Vector2D(BitConverter.ToDouble(bytes, 0), BitConverter.ToDouble(bytes, bytes.Length / 2));
    /// <summary>
    /// Splitting at half the length puts Y at 4 for the 8 bytes that Serialize(Vector2) writes; a
    /// longer array would move where Y is read from.
    /// </summary>
    public static Vector2 GetVector2 (byte[] bytes) => new Vector2(BitConverter.ToSingle(bytes, 0), BitConverter.ToSingle(bytes, bytes.Length / 2));
    public static Vector3 GetVector3 (byte[] bytes) => new Vector3(BitConverter.ToSingle(bytes, 0), BitConverter.ToSingle(bytes, 4), BitConverter.ToSingle(bytes, 8));
    public static Solverex.Mathematics.Vector.Vector3d GetVector3d (byte[] bytes) => new Solverex.Mathematics.Vector.Vector3d(BitConverter.ToDouble(bytes, 0), BitConverter.ToDouble(bytes, 8), BitConverter.ToDouble(bytes, 16));
    /// <summary>
    /// Reverses Serialize(string[]): it reads the count, then walks each length prefix and string
    /// in turn, moving position past both.
    /// </summary>
    public static string[] GetStrings (byte[] bytes)
    {
      int arrayLength = BitConverter.ToInt32(bytes, 0); // assuming the first 4 bytes represent the length of the array
      string[] list = new string[arrayLength];

      int position = 4;

      for (int i = 0; i < arrayLength; i++)
      {
        int length = BitConverter.ToInt32(bytes, position);
        // The text starts 4 bytes after its own length prefix, matching where Serialize(string[])
        // copied it.
        string value = Encoding.UTF8.GetString(bytes, 4 + position, length);

        list[i] = value;

        position += 4 + length;
      }


      return list;
    }

    // references

    public static System.DateTime GetDateTime (byte[] bytes) => System.DateTime.Parse(GetString(bytes), null, System.Globalization.DateTimeStyles.RoundtripKind);
    /// <summary>
    /// GetDateTime above parses with RoundtripKind, so the Kind recorded by the "O" pattern
    /// survives the round trip.
    /// </summary>
    public static System.DateOnly GetDateOnly (byte[] bytes) => System.DateOnly.Parse(GetString(bytes));
    public static System.TimeOnly GetTimeOnly (byte[] bytes) => System.TimeOnly.Parse(GetString(bytes));
    public static Size GetSize (byte[] bytes) => new Size(BitConverter.ToInt32(bytes, 0), BitConverter.ToInt32(bytes, bytes.Length / 2));

    #endregion

    /// <summary>
    /// Null chunks are skipped in both passes, while a null chunks array throws. For a 2-byte
    /// chunk, null and a 3-byte chunk, the result is 5 bytes. The first pass only totals the
    /// lengths, so the result is allocated once.
    /// </summary>
    public static byte[] Concatenate (params byte[][] chunks)
    {
      if (chunks == null)
      {
        throw new System.ArgumentNullException(nameof(chunks));
      }

      // Calculate total length
      int totalLength = 0;
      foreach (var chunk in chunks)
      {
        if (chunk != null)
        {
          totalLength += chunk.Length;
        }
      }

      // Create combined array
      byte[] combined = new byte[totalLength];

      // Copy each chunk into the combined array
      int position = 0;
      foreach (var chunk in chunks)
      {
        if (chunk != null)
        {
          System.Buffer.BlockCopy(chunk, 0, combined, position, chunk.Length);
          position += chunk.Length;
        }
      }

      return combined;
    }
  }

  // YAML + JSON Helper

  public static partial class SerializationHelper
  {
    /// <summary>
    /// The converter is registered for the declared type object, so its ReadYaml decides how a
    /// scalar read as object becomes a typed value. ReadYaml handles only scalar events.
    /// </summary>
    public static string ConvertYAMLToJSON(string yaml)
    {
      var objTypeConverter = new ObjectYamlTypeConverter();

      var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
          .WithTypeConverter(objTypeConverter)
          .Build();

      var serializer = new YamlDotNet.Serialization.SerializerBuilder()
        .WithTypeResolver(new YamlDotNet.Serialization.TypeResolvers.StaticTypeResolver()) // similar to JSON
        .WithTypeConverter(objTypeConverter)
        .Build();

      var yamlObject = deserializer.Deserialize<object>(yaml);
      // System.Text.Json writes the typed values from ParseScalar as JSON numbers, booleans,
      // strings or nulls, indented.
      return System.Text.Json.JsonSerializer.Serialize(yamlObject, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    public static string ConvertJSONToYAML(string json)
    {
      // JSON is YAML, so YamlDotNet reads it into plain maps, lists and scalars; read as
      // System.Text.Json's object, it would be a JsonElement, written as its own properties.
      var jsonObject = new YamlDotNet.Serialization.DeserializerBuilder().Build().Deserialize<object>(json);

      // Serialize object to YAML
      var serializer = new YamlDotNet.Serialization.SerializerBuilder()
          .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.PascalCaseNamingConvention.Instance)
          .Build();

      return serializer.Serialize(jsonObject);
    }

    // Custom Type Converter
    public class ObjectYamlTypeConverter : YamlDotNet.Serialization.IYamlTypeConverter
    {
      /// <summary>
      /// Only the exact declared type object is accepted; typed targets go through YamlDotNet's
      /// normal handling.
      /// </summary>
      public bool Accepts (Type type) => type == typeof(object);

      public object ReadYaml(YamlDotNet.Core.IParser parser, Type type, YamlDotNet.Serialization.ObjectDeserializer rootDeserializer)
      {
        object result;

        // A scalar is the only event handled; any other event throws, with the event's text as the
        // message.
        if (parser.Current is YamlDotNet.Core.Events.Scalar scalar)
        {
          result = ParseScalar(scalar);
        }
        else
        {
          throw new InvalidOperationException(parser.Current?.ToString());
        }

        // The converter has to leave the parser past the event it read, otherwise that scalar
        // would be read again.
        parser.MoveNext();

        return result;
      }

      /// <summary>
      /// Tests run in order, so the first match wins: quoted text stays a string, an empty plain
      /// value becomes null, then bool, decimal and DateTime are tried before falling back to the
      /// raw text. For example 42 becomes decimal 42, "42" in quotes stays the string "42", and
      /// true becomes a bool.
      /// </summary>
      private static object ParseScalar(YamlDotNet.Core.Events.Scalar scalar)
      {
        if (scalar.Value == null)
          return null;

        if (scalar.IsQuotedImplicit)
          return scalar.Value;

        if (string.IsNullOrEmpty(scalar.Value))
          return null;

        if (bool.TryParse(scalar.Value, out var boolValue))
          return boolValue;

        // NumberStyles.Any with the invariant culture also accepts thousands separators, signs and
        // exponents, so 1,000 becomes decimal 1000.
        if (decimal.TryParse(scalar.Value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var decimalValue))
          return decimalValue;

        if (DateTime.TryParse(scalar.Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out var dateValue))
          return dateValue;

        return scalar.Value;
      }

      /// <summary>
      /// The reverse of ParseScalar: null becomes an empty null-tagged scalar, object[] becomes a
      /// block sequence built by recursing on each item, and the listed scalar types get tagged
      /// values. Any other type throws.
      /// </summary>
      public void WriteYaml(YamlDotNet.Core.IEmitter emitter, object value, Type type, YamlDotNet.Serialization.ObjectSerializer serializer)
      {
        if (value == null)
        {
          emitter.Emit(new YamlDotNet.Core.Events.Scalar("tag:yaml.org,2002:null", ""));
          return;
        }

        if (value is object[] array)
        {
          emitter.Emit(new YamlDotNet.Core.Events.SequenceStart(null, null, false, YamlDotNet.Core.Events.SequenceStyle.Block));

          foreach (var item in array)
          {
            WriteYaml(emitter, item, type, serializer);
          }

          emitter.Emit(new YamlDotNet.Core.Events.SequenceEnd());
          return;
        }

        switch (value)
        {
          case int intValue:
            // Numbers, dates and bools are written with the invariant culture and marked
            // plain-implicit, so the tag can be left out when the text is written unquoted.
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:int", intValue.ToString(System.Globalization.CultureInfo.InvariantCulture), YamlDotNet.Core.ScalarStyle.Any, true, false));
            break;
          case long longValue:
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:int", longValue.ToString(System.Globalization.CultureInfo.InvariantCulture), YamlDotNet.Core.ScalarStyle.Any, true, false));
            break;
          case double doubleValue:
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:float", doubleValue.ToString(System.Globalization.CultureInfo.InvariantCulture), YamlDotNet.Core.ScalarStyle.Any, true, false));
            break;
          case decimal decimalValue:
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:float", decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture), YamlDotNet.Core.ScalarStyle.Any, true, false));
            break;
          case DateTime dateTime:
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:timestamp", dateTime.ToString(System.Globalization.CultureInfo.InvariantCulture), YamlDotNet.Core.ScalarStyle.Any, true, false));
            break;
          case bool boolValue:
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:bool", boolValue.ToString(System.Globalization.CultureInfo.InvariantCulture), YamlDotNet.Core.ScalarStyle.Any, true, false));
            break;
          case string stringValue:
            // Strings are marked quoted-implicit rather than plain-implicit, so text such as "42"
            // or "true" can be quoted on output. ParseScalar then reads quoted text back as a
            // string.
            emitter.Emit(new YamlDotNet.Core.Events.Scalar(null, "tag:yaml.org,2002:str", stringValue, YamlDotNet.Core.ScalarStyle.Any, false, true));
            break;
          default:
            throw new InvalidOperationException($"{value}");
        }
      }
    }
  }
}
