namespace Solverex.Core.InMemoryAssets;

/// <summary>
/// Named binary assets kept inside a document. Serialized as an Int32 count, then for each asset
/// its name (length-prefixed string), an Int32 byte length and the bytes, in name order.
/// </summary>
public sealed class EmbeddedAssetManager
{
    private readonly SortedDictionary<string, byte[]> _Assets = new(StringComparer.Ordinal);

    public byte[] GetSerializedBytes()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(_Assets.Count);
        foreach (var (name, bytes) in _Assets)
        {
            writer.Write(name);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }
        writer.Flush();
        return stream.ToArray();
    }

    public static EmbeddedAssetManager FromSerializedBytes(byte[] bytes)
    {
        var manager = new EmbeddedAssetManager();
        using var reader = new BinaryReader(new MemoryStream(bytes));
        var count = reader.ReadInt32();
        for (var i = 0; i < count; i++)
        {
            var name = reader.ReadString();
            manager._Assets[name] = reader.ReadBytes(reader.ReadInt32());
        }
        return manager;
    }
}
