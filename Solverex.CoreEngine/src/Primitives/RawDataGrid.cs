/*
 * Keeps comma-separated text in Raw with a header flag, and splits it into header cells and row
 * arrays on each access, caching nothing. It can be saved as plain text, where only Raw is kept
 * and loading sets HasHeader to true. It can also be written as binary: one boolean, then a
 * length-prefixed string, with each method returning the bytes used.
 */
#pragma warning disable

using System.Linq;

namespace Solverex.CoreEngine.Primitives
{
    [System.Obsolete("Redundant class. Pending removal.")]
    public sealed partial class RawDataGrid
        : Solverex.Interface.Serialization.ISolverexSerializable,
          Solverex.Interface.Serialization.IBinarySerializable,
          Solverex.Interface.Serialization.IStreamSerializable,
          Solverex.Interface.Serialization.ITextSerializable,
          Solverex.Interface.Serialization.IJsonSerializable
    {
        public RawDataGrid()
        {
            Raw = string.Empty;
            HasHeader = true;
        }

        public RawDataGrid(string csv, bool hasHeader = true)
        {
            // A null csv is stored as an empty string, so the split helpers are never given null.
            Raw = csv ?? string.Empty;
            HasHeader = hasHeader;
        }

        public string[] Headers
        {
            get
            {
                // The first line is read as headers even when HasHeader is false, and text with no
                // lines gives an empty array.
                string[] lines = Solverex.Core.Helpers.StringHelper.SplitLines(Raw, true);
                if (lines.Length == 0)
                    return System.Array.Empty<string>();
                return Solverex.Core.Helpers.StringHelper.SplitCommaSeperatedValues(lines[0], false).ToArray();
            }
        }

        // Yields column arrays (rows) skipping header if needed.
        public System.Collections.Generic.IEnumerable<string[]> QuickSplit(bool skipFirstRow)
        {
            string[] lines = Solverex.Core.Helpers.StringHelper.SplitLines(Raw, true);
            // One row is skipped if either the argument or HasHeader is true, so passing false
            // cannot bring back a header row that HasHeader marks.
            int start = (skipFirstRow || HasHeader) ? 1 : 0;
            return lines.Skip(start).Select(row => Solverex.Core.Helpers.StringHelper.SplitCommaSeperatedValues(row, false).ToArray());
        }
#region Serialization

        public string SaveAsText()
        {
            return Raw;
        }

        public static RawDataGrid LoadFromText(string text)
        {
            return new RawDataGrid(text ?? string.Empty, true);
        }

        public long WriteToStream(System.IO.BinaryWriter writer)
        {
            System.ArgumentNullException.ThrowIfNull(writer);
            // Position is read only on seekable streams; otherwise the count is computed from the
            // data instead.
            long startPos = writer.BaseStream.CanSeek ? writer.BaseStream.Position : 0L;
            writer.Write(HasHeader);
            writer.Write(Raw ?? string.Empty);
            if (writer.BaseStream.CanSeek)
                return writer.BaseStream.Position - startPos;
            string raw = (Raw ?? string.Empty);
            // This is one byte for the boolean plus the string's prefixed UTF-8 size.
            return 1 + GetEncodedStringSize(raw);
        }

        public static long ReadFromStream(System.IO.BinaryReader reader, out RawDataGrid grid)
        {
            System.ArgumentNullException.ThrowIfNull(reader);
            long startPos = reader.BaseStream.CanSeek ? reader.BaseStream.Position : 0L;
            // Fields are read in the order WriteToStream writes them: the boolean, then the
            // string.
            grid = new RawDataGrid()
            {
                HasHeader = reader.ReadBoolean(),
                Raw = reader.ReadString()
            };
            if (reader.BaseStream.CanSeek)
                return reader.BaseStream.Position - startPos;
            return 1 + GetEncodedStringSize(grid.Raw ?? string.Empty);
        }

        private static int GetEncodedStringSize(string value)
        {
            int byteCount = System.Text.Encoding.UTF8.GetByteCount(value);
            int prefixSize = 1;
            // The length prefix takes one byte per 7 bits of byte count, so 300 bytes shifts once
            // to 2, giving a 2-byte prefix and 302 in total.
            for (uint remaining = (uint)byteCount; remaining >= 0x80; remaining >>= 7)
                prefixSize++;
            return prefixSize + byteCount;
        }

#endregion
    }
}
