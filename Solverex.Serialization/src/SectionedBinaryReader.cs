using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Solverex.Serialization
{
    /// <summary>
    /// Reads a stream that was written by <see cref="SectionedBinaryWriter"/>.
    ///
    /// Reading is explicit about position because the two phases of reading a container do different
    /// things: the header is sequential, and once it is known every later step is a seek to an
    /// offset it provides.
    ///
    /// The payload region is therefore addressed as stream positions, never as offsets into an
    /// in-memory copy.
    /// </summary>
    public sealed class SectionedBinaryReader : IDisposable
    {
        private readonly Stream _stream;
        private readonly bool _leaveOpen;
        private bool _disposed;

        /// <summary>
        /// Encoding used for strings.
        /// </summary>
        public Encoding Encoding { get; }

        public bool LeaveOpen => _leaveOpen;

        /// <summary>
        /// Root of the section tree, or <c>null</c> when the stream carried none.
        /// </summary>
        public SectionNode? Root { get; }

        /// <summary>
        /// The reader positioned just past the structure header.
        ///
        /// It is backed by the caller's stream rather than by a copy, so reading through it advances
        /// <see cref="Position"/> and seeking through it moves the whole reader.
        /// </summary>
        public BinaryReader Reader { get; }

        /// <summary>
        /// Position of the first payload byte, i.e. where the header ended.
        /// </summary>
        public long DataOrigin { get; }

        /// <summary>
        /// Length of the payload as the header sums it, which is what offset calculations use. When the
        /// recorded payload was truncated this still reports what the header claimed, so a caller can
        /// tell a shortened file from an intact one.
        /// </summary>
        public long DataLength => Root?.DataLength ?? 0;

        /// <summary>
        /// Length of the payload actually present. Smaller than <see cref="DataLength"/> exactly when
        /// the file has been truncated.
        /// </summary>
        public long AvailableDataLength => Math.Max(0, _stream.Length - DataOrigin);

        /// <summary>
        /// Position of the underlying stream.
        /// </summary>
        public long Position
        {
            get => _stream.Position;
            set => _stream.Position = value;
        }

        public SectionedBinaryReader(Stream input, Encoding encoding, bool leaveOpen = false)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            if (encoding == null) throw new ArgumentNullException(nameof(encoding));
            if (!input.CanRead) throw new ArgumentException("Stream is not readable.", nameof(input));
            if (!input.CanSeek)
            {
                throw new ArgumentException(
                    "A sectioned container is read by seeking to the offsets its header describes, so the stream must be seekable. Copy a network stream into a MemoryStream or a temporary file first.",
                    nameof(input));
            }

            _stream = input;
            _leaveOpen = leaveOpen;
            Encoding = encoding;

            // The inner reader is always built with leaveOpen so that disposing it never closes
            // the caller's stream; whether the stream is closed is decided only by _leaveOpen in
            // Dispose.
            Reader = new BinaryReader(input, encoding, leaveOpen: true);

            // Parse reads the header and leaves the stream just past it, so DataOrigin must be
            // captured after this call and not before.
            Root = SectionedBinaryStructure.Parse(Reader);
            // Every section offset already assumes this position, because Parse laid the tree out
            // starting from the same stream position.
            DataOrigin = input.Position;
        }

        /// <summary>
        /// Moves the reader to the start of <paramref name="path"/> and reports whether that section
        /// exists.
        /// </summary>
        public bool TryEnter(string path, out SectionNode? section)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));

            section = Locate(path);
            if (section == null) return false;

            Seek(section);
            return true;
        }

        /// <summary>
        /// Resolves a '/'-separated path, tolerating a leading slash and the root's own name. The
        /// path starts at the root; naming the root itself is optional.
        /// </summary>
        public SectionNode? Locate(string path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            if (Root == null) return null;

            var trimmed = path.Trim('/');
            if (trimmed.Length == 0) return Root;

            // A path that matches below the root wins; only when that fails is the first segment
            // tried as the root's own name. So "Root/A" finds a child named Root with a child A
            // before it falls back to the root's A.
            if (Root.Find(trimmed) is { } direct) return direct;

            // A path may begin with the root's name; in that case the rest is resolved from the root.
            var slash = trimmed.IndexOf('/');
            var first = slash < 0 ? trimmed : trimmed.Substring(0, slash);
            if (!string.Equals(first, Root.Name, StringComparison.Ordinal)) return null;

            // A path naming only the root, such as "Root" or "/Root/", resolves to the root
            // itself.
            return slash < 0 ? Root : Root.Find(trimmed.Substring(slash + 1));
        }

        /// <summary>
        /// Positions the reader at the first byte of <paramref name="section"/>'s own fragments.
        /// </summary>
        public void Seek(SectionNode section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));

            // Equality with the length is allowed, so an empty section at the very end of the
            // stream can still be entered.
            if (section.DataOffset > _stream.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(section),
                    $"Section '{section.Name}' begins at offset {section.DataOffset}, past the end of a {_stream.Length}-byte stream. The file is truncated.");
            }

            _stream.Position = section.DataOffset;
        }

        /// <summary>
        /// Positions the reader just past <paramref name="section"/>, i.e. at the start of the next
        /// sibling.
        ///
        /// A caller that decodes part of a record and then stops relies on this to reach the next
        /// element, whose offset is the end of this section rather than wherever decoding halted.
        /// </summary>
        public void SkipPast(SectionNode section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));

            var end = section.DataEnd;
            // Unlike Seek, this checks the section's end rather than its start, so a section whose
            // bytes are partly missing is reported here even though Seek into it succeeded.
            if (end > _stream.Length)
            {
                throw new InvalidDataException(
                    $"Section '{section.Name}' claims {section.DataLength} bytes at offset {section.DataOffset}, ending at {end}, but the stream is {_stream.Length} bytes. The file is truncated.");
            }

            _stream.Position = end;
        }

        /// <summary>
        /// Bytes left in <paramref name="section"/> past the current position.
        /// </summary>
        public long RemainingIn(SectionNode section)
        {
            if (section == null) throw new ArgumentNullException(nameof(section));
            // Negative once the position has moved beyond the section's end, and larger than
            // DataLength when the position is before the section's start; nothing clamps it.
            return section.DataEnd - _stream.Position;
        }

        /// <summary>
        /// Checks that the payload the container describes is really there, and throws when the
        /// file is truncated.
        /// </summary>
        public void Validate()
        {
            var expected = DataLength;
            var actual = AvailableDataLength;

            // Only a shortfall is treated as a problem. Extra bytes after the described payload
            // pass.
            if (actual < expected)
            {
                throw new InvalidDataException(
                    $"The structure header describes {expected} bytes of payload but only {actual} are present past offset {DataOrigin}. The file is truncated by {expected - actual} bytes.");
            }
        }

        /// <summary>
        /// Whether the recorded payload length matches the stream. Returns the problem rather than
        /// throwing, so the caller decides whether truncation is acceptable for that document.
        /// </summary>
        public bool TryValidate(out string? problem)
        {
            var expected = DataLength;
            var actual = AvailableDataLength;

            if (actual < expected)
            {
                problem = $"Truncated: the header describes {expected} payload bytes and {actual} are present.";
                return false;
            }

            problem = null;
            return true;
        }

        /// <summary>
        /// Renders the recorded layout, naming the type behind every fragment.
        /// </summary>
        public string GenerateFileFormatDocumentation()
        {
            if (Root == null) return "[No sections were defined]";
            return Root.ToDocumentation();
        }

        public IEnumerable<SectionNode> Sections()
            => Root == null ? Array.Empty<SectionNode>() : Root.DescendantsAndSelf();

        public void Dispose()
        {
            // Dispose may be called more than once; the flag makes later calls do nothing.
            if (_disposed) return;
            _disposed = true;

            // Disposing the reader leaves the stream open because the reader was created with
            // leaveOpen.
            Reader.Dispose();

            if (!_leaveOpen)
            {
                _stream.Dispose();
            }
        }
    }
}
