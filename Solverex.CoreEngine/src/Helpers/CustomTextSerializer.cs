/*
 * Turns an object graph into line-based text and rebuilds it, with a fixed header line first and
 * then one node. Every node starts with a length-prefixed type identifier and a kind line
 * (PRIMITIVE, COLLECTION or OBJECT) that tells the reader which branch to follow. WriteObject and
 * ReadObject recurse through collections and properties. Each method consumes exactly the lines
 * its writing counterpart produced, so the two sides must change together. Nulls inside objects
 * and collections are marked with NULL/NOTNULL lines, and strings carry their length so they can
 * contain line breaks.
 */
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Linq;
using Solverex.Serialization;

namespace Solverex.CoreEngine.Helpers;

/// <summary>
/// A custom serializer and deserializer for plaintext serialization that uses explicit type information.
/// It writes a header line "Solverex Custom Generalized Text Serialization v0.1" at the beginning of the document,
/// followed by the content with deterministic node kind detection. 
/// All primitive values are written with a preceding TypeCode line that precisely communicate
/// its type. All objects include their type name for full type fidelity.
/// Nulls are handled explicitly to ensure lossless round-trips.
/// </summary>
public static class CustomTextSerializer
{
    private const string FormatIdentificationHeader = "Solverex Custom Generalized Text Serialization v0.1";

    /// <summary>
    /// Maps each supported primitive type to a lowercase short name.
    /// </summary>
    private static readonly Dictionary<Type, string> TypeToShortName = new()
    {
        { typeof(int), "int" },
        { typeof(string), "string" },
        { typeof(bool), "bool" },
        { typeof(double), "double" },
        { typeof(float), "float" },
        { typeof(long), "long" },
        { typeof(short), "short" },
        { typeof(byte), "byte" },
        { typeof(char), "char" },
        { typeof(decimal), "decimal" },
        { typeof(DateTime), "datetime" }
    };

    /// <summary>
    /// Built by inverting TypeToShortName, so each short name maps back to its type; ToDictionary
    /// would throw if two types shared a short name.
    /// </summary>
    private static readonly Dictionary<string, Type> ShortNameToType =
        TypeToShortName.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>
    /// Serializes an object into a string using the custom format.
    /// </summary>
    public static string Serialize(object obj)
    {
        // A null root has no type to record, so it is rejected rather than written.
        if (obj == null) throw new ArgumentNullException(nameof(obj));

        using var sw = new StringWriter();

        // Deserialize compares the first line against this header exactly, so it must be written
        // before any node.
        sw.WriteLine(FormatIdentificationHeader);
        WriteObject(sw, obj);
        
        return sw.ToString();
    }

    /// <summary>
    /// Deserializes an object from a string using the custom format.
    /// </summary>
    public static object? Deserialize(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));

        using var sr = new StringReader(text);

        var headerLine = sr.ReadLine();
        // A missing or different first line, including an empty input where ReadLine returns null,
        // stops reading before any node is parsed.
        if (headerLine != FormatIdentificationHeader) throw new ArgumentException($"Unexpected format: {headerLine}. Missing header \"{FormatIdentificationHeader}\".");

        return ReadObject(sr);
    }



    // ---------------------------
    // Writing
    // ---------------------------

    private static void WriteObject(StringWriter writer, object obj)
    {
        var type = obj.GetType();

        // The runtime type is recorded, not the declared one, so a subclass stored in a base-typed
        // property comes back as the subclass.
        var typeIdentifier = TypeSerializationHelperStatic.GetTypeIdentifier(type);
        WriteNullableString(writer, typeIdentifier);

        // The kind line chosen here decides which reader branch runs. Primitives and strings are
        // tested first, and arrays or ICollection types come next.
        if (TypeHelper.IsPrimitiveOrString(type))
        {
            writer.WriteLine("PRIMITIVE");
            WritePrimitiveValue(writer, obj);
        }
        else if (typeof(System.Collections.ICollection).IsAssignableFrom(type) || type.IsArray)
        {
            writer.WriteLine("COLLECTION");
            WriteCollection(writer, obj, type);
        }
        else
        {
            // The reader builds objects with Activator.CreateInstance, so a type without a
            // parameterless constructor is refused here instead of failing during reading.
            if (!TypeHelper.HasDefaultConstructor(type))
                throw new ArgumentException("Type " + type.FullName + " doesn't have a default constructor.");
                
            writer.WriteLine("OBJECT");
            // Only properties that can be both read and set, and whose declared type is primitive,
            // string or default-constructible, are written; other properties are silently left
            // out.
            var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(prop => 
                    prop.CanRead && 
                    prop.CanWrite && 
                    (TypeHelper.HasDefaultConstructor(prop.PropertyType) ||
                    TypeHelper.IsPrimitiveOrString(prop.PropertyType)))
                .ToArray();

            // The count is written ahead of the entries so ReadObject knows how many property
            // blocks follow.
            writer.WriteLine(props.Length);
            foreach (var prop in props)
            {
                // Each property block is laid out as declared type identifier, name, NULL/NOTNULL,
                // then for NOTNULL a full nested node.
                var propTypeIdentifier = TypeSerializationHelperStatic.GetTypeIdentifier(prop.PropertyType);
                WriteNullableString(writer, propTypeIdentifier);
                WriteNullableString(writer, prop.Name);

                var value = prop.GetValue(obj);
                if (value == null)
                {
                    writer.WriteLine("NULL");
                }
                else
                {
                    writer.WriteLine("NOTNULL");
                    WriteObject(writer, value);
                }
            }
        }
    }

    private static object? ReadObject(StringReader reader)
    {
        // Expect type identifier 
        var typeIdentifier = ReadNullableString(reader);
        if (typeIdentifier == null)
            throw new InvalidOperationException("Missing type identifier while reading.");

        // The resolved type drives array creation, collection construction and instance creation
        // below.
        var type = TypeSerializationHelperStatic.GetTypeFromIdentifier(typeIdentifier);
        if (type == null)
            throw new InvalidOperationException("Unknown type identifier: " + typeIdentifier);

        // Expect kind
        var kind = reader.ReadLine();
        if (kind == "PRIMITIVE")
        {
            return ReadPrimitiveValue(reader, type);
        }
        else if (kind == "COLLECTION")
        {
            return ReadCollection(reader, type);
        }
        else if (kind == "OBJECT")
        {
            // Create instance of the object
            var obj = Activator.CreateInstance(type)!;

            // Number of properties
            var propCountLine = reader.ReadLine();
            // A missing count line is treated as zero properties.
            int propCount = int.Parse(propCountLine ?? "0");

            for (int i = 0; i < propCount; i++)
            {
                // expect property type identifier
                var propTypeIdentifier = ReadNullableString(reader);
                if (propTypeIdentifier == null)
                    throw new InvalidOperationException("Missing property type identifier.");

                var propType = TypeSerializationHelperStatic.GetTypeFromIdentifier(propTypeIdentifier);
                if (propType == null)
                    throw new InvalidOperationException("Unknown property type: " + propTypeIdentifier);

                // expect property name
                var propName = ReadNullableString(reader);
                if (propName == null)
                    throw new InvalidOperationException("Missing property name.");

                // expect NULL/NOTNULL
                var nullLine = reader.ReadLine();
                // Any line other than "NULL" counts as non-null and is followed by a nested node.
                bool isNull = nullLine == "NULL";

                // The lookup ignores case, and properties that no longer exist or cannot be set
                // fall through to the skip branch.
                var propInfo = type.GetProperty(propName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                if (propInfo != null && propInfo.CanWrite)
                {
                    if (isNull)
                    {
                        propInfo.SetValue(obj, null);
                    }
                    else
                    {
                        var propVal = ReadObject(reader);
                        propInfo.SetValue(obj, propVal);
                    }
                }
                else
                {
                    // Skip over the value if property not found
                    if (!isNull)
                        ReadObject(reader);
                }
            }

            return obj;
        }
        else
        {
            throw new InvalidOperationException("Unknown data kind: " + kind);
        }
    }

    private static void WriteCollection(StringWriter writer, object collectionObj, Type type)
    {
        // Arrays use their element type. Other collections use their first generic argument, or
        // object when there is none, so for a dictionary this records only the key type.
        var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? typeof(object);

        // Write element type
        WriteNullableString(writer, TypeSerializationHelperStatic.GetTypeIdentifier(elementType));

        if (type.IsArray)
        {
            // Array iteration visits every element, so the count written matches what
            // ReadCollection allocates.
            var arr = (Array)collectionObj;
            writer.WriteLine(arr.Length);
            foreach (var item in arr)
            {
                if (item == null)
                {
                    writer.WriteLine("NULL");
                }
                else
                {
                    writer.WriteLine("NOTNULL");
                    WriteObject(writer, item);
                }
            }
        }
        else
        {
            // A dictionary is written as each key followed by its value.
            var enumerable = collectionObj is System.Collections.IDictionary dictionary
                ? dictionary.Keys.Cast<object>().SelectMany(key => new[] { key, dictionary[key] }).ToArray()
                : (System.Collections.ICollection)collectionObj;
            writer.WriteLine(enumerable.Count);
            foreach (var item in enumerable)
            {
                if (item == null)
                {
                    writer.WriteLine("NULL");
                }
                else
                {
                    writer.WriteLine("NOTNULL");
                    WriteObject(writer, item);
                }
            }
        }
    }

    /// <summary>
    /// Arrays are allocated with the element type and the count read here. Other collections are
    /// created from the outer type and filled through its Add method.
    /// </summary>
    private static object ReadCollection(StringReader reader, Type type)
    {
        // Element type
        var elementTypeIdentifier = ReadNullableString(reader);
        if (elementTypeIdentifier == null)
            throw new InvalidOperationException("Missing collection element type identifier.");

        var elementType = TypeSerializationHelperStatic.GetTypeFromIdentifier(elementTypeIdentifier);
        if (elementType == null)
            throw new InvalidOperationException("Unknown element type identifier: " + elementTypeIdentifier);

        var countLine = reader.ReadLine();
        // A missing count line gives an empty collection.
        int count = int.Parse(countLine ?? "0");

        if (type.IsArray)
        {
            // Array.CreateInstance gives a fixed-size array, so exactly count elements are read,
            // each preceded by its NULL/NOTNULL line.
            var arr = Array.CreateInstance(elementType, count);
            for (int i = 0; i < count; i++)
            {
                var nextLine = reader.ReadLine();
                if (nextLine == "NULL")
                {
                    arr.SetValue(null, i);
                }
                else
                {
                    var val = ReadObject(reader);
                    arr.SetValue(val, i);
                }
            }
            return arr;
        }
        else
        {
            var list = Activator.CreateInstance(type)!;
            // A dictionary's Add takes a key and a value, which were written one after the other.
            var addMethod = type.GetMethod("Add", list is System.Collections.IDictionary ? type.GetGenericArguments() : new[] { elementType });
            if (addMethod == null)
                throw new InvalidOperationException($"Type {type.FullName} does not have Add({elementType.FullName}) method.");

            // The buffer has one slot per Add parameter: one for lists and two for dictionaries.
            var arguments = new object?[addMethod.GetParameters().Length];
            for (int i = 0; i < count; i++)
            {
                var nextLine = reader.ReadLine();
                object? val = null;
                if (nextLine != "NULL")
                {
                    val = ReadObject(reader);
                }
                // Values fill the buffer in turn, and Add fires once it is full. With two
                // parameters and a count of 4, Add runs after items 1 and 3, taking (item0, item1)
                // and then (item2, item3).
                arguments[i % arguments.Length] = val;
                if (i % arguments.Length == arguments.Length - 1)
                    addMethod.Invoke(list, arguments);
            }
            return list;
        }
    }

    private static void WritePrimitiveValue(StringWriter writer, object value)
    {
        // The TypeCode name is written ahead of the value, and ReadPrimitiveValue parses the value
        // according to that line rather than the type identifier.
        var typeCode = Type.GetTypeCode(value.GetType());
        writer.WriteLine(typeCode.ToString());
        switch (typeCode)
        {
        case TypeCode.Boolean:
        case TypeCode.Char:
        case TypeCode.Byte:
        case TypeCode.Int16:
        case TypeCode.Int32:
        case TypeCode.Int64:
        case TypeCode.Single:
        case TypeCode.Double:
        case TypeCode.Decimal:
            // Invariant culture keeps the text independent of the machine's locale, so 3.5 is
            // always written as "3.5" and never as "3,5".
            writer.WriteLine(Convert.ToString(value, CultureInfo.InvariantCulture));
            break;
        case TypeCode.String:
            // Strings reuse the length-prefixed form, so embedded newlines survive the round trip.
            WriteNullableString(writer, (string)value);
            break;
        case TypeCode.DateTime:
            var dt = (DateTime)value;
            // ToBinary packs ticks and Kind into one long, so FromBinary restores both on reading.
            writer.WriteLine(dt.ToBinary().ToString(CultureInfo.InvariantCulture));
            break;
        default:
            throw new NotSupportedException("Unsupported primitive: " + value.GetType().FullName);
        }
    }

    private static object ReadPrimitiveValue(StringReader reader, Type type)
    {
        var typeCodeName = reader.ReadLine();
        if (typeCodeName == null)
            throw new InvalidOperationException("Expected a TypeCode line for primitive.");
        // Enum.Parse accepts the names that TypeCode.ToString writes; any other text throws here.
        var typeCode = (TypeCode)Enum.Parse(typeof(TypeCode), typeCodeName);
        switch (typeCode)
        {
        case TypeCode.Boolean:
            // When the input ends early, each case falls back to a default literal such as "0" or
            // "false" instead of passing null to Parse.
            return bool.Parse(reader.ReadLine() ?? "false");
        case TypeCode.Byte:
            return byte.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.Char:
            return char.Parse(reader.ReadLine() ?? "\0");
        case TypeCode.Double:
            return double.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.Single:
            return float.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.Int16:
            return short.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.Int32:
            return int.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.Int64:
            return long.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.Decimal:
            return decimal.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture);
        case TypeCode.String:
            // A string primitive is never null, because null members are written as NULL markers
            // earlier, so a -1 length here reads back as an empty string.
            return ReadNullableString(reader) ?? "";
        case TypeCode.DateTime:
            return DateTime.FromBinary(long.Parse(reader.ReadLine() ?? "0", CultureInfo.InvariantCulture));
        default:
            throw new NotSupportedException($"Unsupported primitive TypeCode: {typeCode}");
        }
    }

    private static void WriteNullableString(StringWriter writer, string? value)
    {
        if (value == null)
        {
            // -1 is the null marker. Any non-null string, even an empty one, writes its length
            // first, so "" writes 0 followed by an empty line.
            writer.WriteLine("-1");
        }
        else
        {
            writer.WriteLine(value.Length);
            writer.WriteLine(value);
        }
    }

    private static string? ReadNullableString(StringReader reader)
    {
        var lenLine = reader.ReadLine();
        if (lenLine == null)
            throw new InvalidOperationException(
                $"Expected length line for string serialization.");

        // A length line that is not an integer means the reader is out of step with the layout, so
        // it throws instead of guessing.
        if (!int.TryParse(lenLine, out var len))
            throw new InvalidOperationException(
                $"Invalid length line '{lenLine}' while reading string.");

        // Any negative length means null, matching the -1 that WriteNullableString writes.
        if (len < 0) return null;

        var sb = new StringBuilder(len); // preallocate capacity

        var buffer = new char[len];
        int read = 0;
        // Exactly len characters are read regardless of line breaks inside them. The loop stops
        // early only at end of input, which yields a shorter string.
        while (read < len)
        {
            int n = reader.Read(buffer, read, len - read);
            if (n == 0) break;
            read += n;
        }
        sb.Append(buffer, 0, read);
        // After the value, WriteLine left a line terminator. Reading past it leaves the reader at
        // the start of the next line.
        reader.ReadLine(); // consume the line terminator after the value

        return sb.ToString();
    }
}
