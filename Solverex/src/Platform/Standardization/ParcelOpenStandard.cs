/*
 * Wraps a single text value that can be created from a string, returned as text, and written to or
 * read from binary streams; a null text becomes empty.
 */
using System.IO;
using Solverex.Interface.Serialization;

namespace Solverex.Platform.Standardization;

[Obsolete("No longer relevant. Deprecated. Doesn't add much value.")]
class ParcelOpenStandard : ISolverexDeserializable<ParcelOpenStandard>
{
    public string Text { get; private set; } = string.Empty;

    public ParcelOpenStandard()
    {
    }

    public ParcelOpenStandard(string text)
    {
        Text = text ?? string.Empty;
    }

    /// <summary>
    /// The implicit conversion lets the factory methods below return string literals directly.
    /// </summary>
    public static implicit operator ParcelOpenStandard(string text) => new ParcelOpenStandard(text);

    public static ParcelOpenStandard DiOS() => ("DiOS is a standard for the overall Parcel programming platform and its ecosystem compositions. \nSee children nodes for more."); 
    public static ParcelOpenStandard ParcelFrontends() => ("## Parcel Frontends\n..."); 

    public override string ToString()
    {
        return Text;
    }

    public string SaveAsText()
    {
        return Text;
    }

    public static ParcelOpenStandard LoadFromText(string text)
    {
        return new ParcelOpenStandard(text ?? string.Empty);
    }


    public long WriteToStream(BinaryWriter writer)
    {
        if(writer == null)
            throw new ArgumentNullException(nameof(writer));
        long start = writer.BaseStream.Position;
        // BinaryWriter writes a length prefix before the encoded characters, and the byte count is
        // taken from the base stream's position, so that stream must report its position.
        writer.Write(Text ?? string.Empty);
        long total = writer.BaseStream.Position - start;
        return total;
    }

    public static long ReadFromStream(BinaryReader reader, out ParcelOpenStandard s)
    {
        if(reader == null)
            throw new ArgumentNullException(nameof(reader));
        long start = reader.BaseStream.Position;
        // ReadString expects the length-prefixed form written by WriteToStream, and the returned
        // count is measured the same way.
        var str = reader.ReadString();
        s = new ParcelOpenStandard(str);
        long total = reader.BaseStream.Position - start;
        return total;
    }
}
