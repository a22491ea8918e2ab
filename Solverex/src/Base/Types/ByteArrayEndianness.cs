namespace Solverex.Base.Types;

/// <summary>Byte order used by the byte-array readers and builders.</summary>
public enum ByteArrayEndianness
{
    LittleEndian,
    BigEndian
}
