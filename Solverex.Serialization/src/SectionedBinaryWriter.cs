using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Solverex.Serialization
{
    /// <summary>
    /// Records which part of a stream each of its writes belongs to, and, optionally, where the
    /// container's sections begin and end.
    ///
    /// The payload cannot be written to the target length-prefixed: its total size is unknown until
    /// writing is finished. Writing into a buffer and copying once complete is what produces
    /// lengths that are actually true.
    ///
    /// The buffer copy is also what lets sections exist at all: the structure header describing
    /// them is written in front of the payload only when the writer is disposed.
    /// </summary>
    public class SectionedBinaryWriter : BinaryWriter
    {
        private class Section
        {
            public List<Fragment>? Fragments { get; set; }
            public List<Section>? SubSections { get; set; }

            public string Name { get; set; } = string.Empty;
        }

        private class Fragment
        {
            public Type Type { get; set; }
            public int Length { get; set; }

            public Fragment(Type type, int length)
            {
                Type = type;
                Length = length;
            }
        }

        public Encoding Encoding { get; }
        public bool LeaveOpen { get; }

        /// <summary>
        /// Slash-separated path from the root section to the one currently open, an empty string
        /// before any section is created.
        /// </summary>
        public string CurrentSectionPath
        {
            get
            {
                if (_current == null) return string.Empty;

                var builder = new StringBuilder();
                // Stack.ToArray puts the most recently pushed entry first, so the loop walks it
                // backwards to build the path from the root down.
                var ancestors = _sectionsStack.ToArray();
                for (int i = ancestors.Length - 1; i >= 0; i--)
                {
                    builder.Append(ancestors[i].Name).Append('/');
                }
                builder.Append(_current.Name);
                return builder.ToString();
            }
        }

        private Stack<Section> _sectionsStack = new Stack<Section>();

        /// <summary>
        /// A writer created this way owns its MemoryStream and disposes it; the caller sees only
        /// the output stream.
        /// </summary>
        public SectionedBinaryWriter(Stream output, Encoding encoding, bool leaveOpen = false)
            : this(output, new MemoryStream(), encoding, leaveOpen, ownsBuffer: true)
        {
        }

        /// <summary>
        /// Writes through the supplied buffer instead of allocating one. The buffer is not disposed
        /// by <see cref="Dispose(bool)"/>.
        ///
        /// The payload is taken from the buffer's position at construction to its end, so anything
        /// already present after that position is copied along with the written fragments.
        /// </summary>
        public SectionedBinaryWriter(Stream output, Stream buffer, Encoding encoding, bool leaveOpen = false)
            : this(output, buffer, encoding, leaveOpen, ownsBuffer: false)
        {
        }

        private SectionedBinaryWriter(Stream output, Stream buffer, Encoding encoding, bool leaveOpen, bool ownsBuffer)
            : base(Validate(output, buffer, encoding), encoding, leaveOpen: true)
        {
            Encoding = encoding;
            LeaveOpen = leaveOpen;

            _underlying = output;
            _buffer = buffer;
            // The payload is later copied from this position, so bytes before it in a supplied
            // buffer are not written out.
            _bufferOrigin = buffer.Position;
            _ownsBuffer = ownsBuffer;

            // All writes go through this second writer rather than the base one, so no byte
            // reaches the buffer except through the overrides that record fragments.
            _bufferWriter = new BinaryWriter(_buffer, encoding, leaveOpen: true);
        }

        private static Stream Validate(Stream output, Stream buffer, Encoding encoding)
        {
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (!output.CanWrite) throw new ArgumentException("Stream is not writable.", nameof(output));
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (!buffer.CanWrite || !buffer.CanRead || !buffer.CanSeek)
            {
                throw new ArgumentException(
                    "Buffer stream must be readable, writable and seekable, because the payload is copied out of it after the structure header is written.",
                    nameof(buffer));
            }
            if (encoding == null) throw new ArgumentNullException(nameof(encoding));

            return buffer;
        }

        private readonly Stream _buffer;
        private readonly long _bufferOrigin;
        private readonly bool _ownsBuffer;
        private readonly BinaryWriter _bufferWriter;
        private readonly Stream _underlying;

        private Section? _root;
        private Section? _current;
        private bool _disposed;

        /// <summary>
        /// Opens a named entity. The first call creates the root; every later call nests under the
        /// current section, which means the current section must not already hold fragments,
        /// since bytes belong to one level at a time and there is no record of position within that
        /// level.
        /// </summary>
        public void CreateSection(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Section name cannot be null or whitespace.", nameof(name));
            }

            // Only the first call makes a root. After PopSection returns to the root, _current is
            // never null again, so this path is not taken a second time.
            if (_current == null && _root == null)
            {
                _current = new Section
                {
                    Name = name,
                    Fragments = new List<Fragment>(),
                    SubSections = new List<Section>()
                };
                _root = _current;
                return;
            }

            if (_current == null)
            {
                throw new InvalidOperationException("Cannot create a subsection when there's no current section.");
            }

            // This mirrors the check in BeginFragment, so a section can never end up holding both
            // fragments and subsections, which the reader refuses.
            if (_current.Fragments != null && _current.Fragments.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Cannot create a subsection '{name}' under '{_current.Name}' because it already contains fragments.");
            }

            // The parent is pushed before descending, so PopSection can return to it; the stack
            // never holds the section currently open.
            _sectionsStack.Push(_current);

            var newSection = new Section
            {
                Name = name,
                Fragments = new List<Fragment>(),
                SubSections = new List<Section>()
            };

            if (_current.SubSections == null)
            {
                _current.SubSections = new List<Section>();
            }

            _current.SubSections.Add(newSection);
            _current = newSection;
        }

        /// <summary>
        /// Returns to the enclosing section, so the next subsection created nests beside the one just
        /// closed rather than inside it. Without this every section would be a descendant of the one
        /// before it, since creating one already moves down a level and nothing else moves back up.
        /// </summary>
        public void PopSection()
        {
            // The root is never on the stack, so popping while at the root throws rather than
            // leaving no current section.
            if (_sectionsStack.Count == 0)
            {
                throw new InvalidOperationException("No active parent section to pop back to.");
            }

            _current = _sectionsStack.Pop();
        }

        /// <summary>
        /// Renders the layout recorded so far as an indented listing.
        /// </summary>
        public string GenerateFileFormatDocumentation()
        {
            if (_root == null) return "[No sections were defined]";
            var builder = new StringBuilder();
            GenerateSectionDocumentation(_root, builder, 0);
            return builder.ToString();
        }

        public override void Write(bool value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(bool), s); }
        public override void Write(byte value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(byte), s); }
        public override void Write(sbyte value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(sbyte), s); }
        public override void Write(short value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(short), s); }
        public override void Write(ushort value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(ushort), s); }
        public override void Write(int value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(int), s); }
        public override void Write(uint value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(uint), s); }
        public override void Write(long value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(long), s); }
        public override void Write(ulong value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(ulong), s); }
        public override void Write(Half value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(Half), s); }
        public override void Write(float value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(float), s); }
        public override void Write(double value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(double), s); }
        public override void Write(decimal value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(decimal), s); }

        public override void Write(char value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(char), s); }
        public override void Write(char[] chars) { if (chars == null) throw new ArgumentNullException(nameof(chars)); var s = BeginFragment(); _bufferWriter.Write(chars); AddFragment(typeof(char[]), s); }
        public override void Write(char[] chars, int index, int count) { if (chars == null) throw new ArgumentNullException(nameof(chars)); var s = BeginFragment(); _bufferWriter.Write(chars, index, count); AddFragment(typeof(char[]), s); }
        /// <summary>
        /// Span and array overloads record the same type, so the header does not distinguish how
        /// the characters were passed.
        /// </summary>
        public override void Write(ReadOnlySpan<char> chars) { var s = BeginFragment(); _bufferWriter.Write(chars); AddFragment(typeof(char[]), s); }

        public override void Write(byte[] buffer) { if (buffer == null) throw new ArgumentNullException(nameof(buffer)); var s = BeginFragment(); _bufferWriter.Write(buffer); AddFragment(typeof(byte[]), s); }
        public override void Write(byte[] buffer, int index, int count) { if (buffer == null) throw new ArgumentNullException(nameof(buffer)); var s = BeginFragment(); _bufferWriter.Write(buffer, index, count); AddFragment(typeof(byte[]), s); }
        public override void Write(ReadOnlySpan<byte> buffer) { var s = BeginFragment(); _bufferWriter.Write(buffer); AddFragment(typeof(byte[]), s); }

        public override void Write(string? value) { var s = BeginFragment(); _bufferWriter.Write(value); AddFragment(typeof(string), s); }
        /// <summary>
        /// The value is cast to uint unchecked, so a negative int is encoded as its large unsigned
        /// bit pattern and takes the full five bytes.
        /// </summary>
        public void Write7BitEncodedInt(int value) { var s = BeginFragment(); WriteCompact(unchecked((uint)value)); AddFragment(typeof(int), s); }
        public void Write7BitEncodedInt64(long value) { var s = BeginFragment(); WriteCompact(unchecked((ulong)value)); AddFragment(typeof(long), s); }

        // The framework's 7-bit encoding, written straight into the buffer so the whole value is
        // recorded by the caller as a single fragment. Calling this.Write would have dispatched back
        // into these same overrides and recorded every byte as a fragment of its own.
        private void WriteCompact(ulong value)
        {
            while (value > 0x7F)
            {
                // OR with ~0x7F sets the continuation bit, and the cast to byte keeps the low 7
                // data bits plus that bit. For example, 300 is written as 0xAC and then 0x02.
                _bufferWriter.Write((byte)(value | ~0x7FUL));
                value >>= 7;
            }
            _bufferWriter.Write((byte)value);
        }

        public override void Flush() { _bufferWriter.Flush(); }

        /// <summary>
        /// Seeking would move the writer away from the fragment it is describing: lengths are taken
        /// as the difference of two positions, so rewriting bytes behind the current end would record
        /// lengths that belong to neighbours. Allowing it would produce a structure that reads back
        /// successfully and describes the wrong bytes, so the writer refuses rather than guesses.
        /// </summary>
        public override long Seek(int offset, SeekOrigin origin)
        {
            throw new NotSupportedException(
                "A sectioned writer records the length of every fragment in the order it was written; seeking would make those records describe the wrong bytes. Write the document in order, or buffer the part whose length is not yet known and write it as one fragment.");
        }

        public override Stream BaseStream
        {
            get
            {
                throw new NotSupportedException(
                    "A sectioned writer does not expose its streams: the target is empty until disposal and writing into the buffer directly would leave the recorded structure describing the wrong bytes.");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // _disposed is only set in the finally block, so an exception while writing the header
            // still marks the writer disposed and releases its streams.
            if (_disposed) return;

            try
            {
                if (disposing)
                {
                    // The buffer is flushed before the header is written so the copy that follows
                    // sees every payload byte.
                    _bufferWriter.Flush();

                    using (var finalWriter = new BinaryWriter(_underlying, Encoding, leaveOpen: true))
                    {
                        // The header has to reach the output before the payload, because the
                        // reader takes the position right after the header as the start of the
                        // data.
                        WriteFileStructure(finalWriter, _root);
                        finalWriter.Flush();

                        // Rewinding to the recorded origin rather than to 0 keeps a supplied
                        // buffer's earlier contents out of the payload.
                        _buffer.Position = _bufferOrigin;
                        _buffer.CopyTo(_underlying);

                        _underlying.Flush();
                    }
                }
            }
            finally
            {
                _disposed = true;
                // The base writer sits over the buffer with leaveOpen, so this call does not close
                // the buffer; disposal of the buffer is decided by _ownsBuffer.
                base.Dispose(disposing);

                if (disposing)
                {
                    _bufferWriter.Dispose();

                    if (_ownsBuffer)
                        _buffer.Dispose();

                    if (!LeaveOpen)
                        _underlying.Dispose();
                }
            }
        }

        private static void GenerateSectionDocumentation(Section section, StringBuilder sb, int indentLevel)
        {
            var indent = new string(' ', indentLevel * 2);
            sb.AppendLine($"{indent}Section: {section.Name}");

            if (section.Fragments != null && section.Fragments.Count > 0)
            {
                foreach (var fragment in section.Fragments)
                {
                    sb.AppendLine($"{indent}  Fragment: {fragment.Type.Name} ({fragment.Length} bytes)");
                }
            }

            if (section.SubSections != null && section.SubSections.Count > 0)
            {
                foreach (var sub in section.SubSections)
                {
                    GenerateSectionDocumentation(sub, sb, indentLevel + 1);
                }
            }
        }

        private void WriteFileStructure(BinaryWriter finalWriter, Section? section)
        {
            if (section == null)
            {
                finalWriter.Write(false);
                return;
            }

            finalWriter.Write(true);
            WriteSection(finalWriter, section);
        }

        private static void WriteSection(BinaryWriter writer, Section section)
        {
            // A null name is written as empty so the reader, which reads every name with
            // ReadString, always finds a string here.
            writer.Write(section.Name ?? string.Empty);

            // Fragments and subsections are written as two separate counted blocks, with all of a
            // section's own fragments first. A reader therefore learns where a section's data starts
            // before it learns about its children, and never has to interleave the two.
            var fragmentCount = section.Fragments?.Count ?? 0;
            writer.Write(fragmentCount);

            if (fragmentCount > 0 && section.Fragments != null)
            {
                foreach (var fragment in section.Fragments)
                {
                    // The full assembly-qualified name is written, while the reader's
                    // documentation uses only ShortTypeName, so changing it affects only the exact
                    // identity stored in the file.
                    writer.Write(fragment.Type.AssemblyQualifiedName ?? fragment.Type.FullName ?? fragment.Type.Name);
                    writer.Write(fragment.Length);
                }
            }

            var subsectionCount = section.SubSections?.Count ?? 0;
            writer.Write(subsectionCount);

            if (subsectionCount > 0 && section.SubSections != null)
            {
                foreach (var sub in section.SubSections)
                {
                    WriteSection(writer, sub);
                }
            }
        }

        private long BeginFragment()
        {
            if (_current == null)
            {
                throw new InvalidOperationException("No active section. Call CreateSection() before writing.");
            }

            if (_current.SubSections != null && _current.SubSections.Count > 0)
            {
                throw new InvalidOperationException(
                    $"Cannot write a fragment into '{CurrentSectionPath}' because it already contains subsections. " +
                    "A section holds either fragments or children, never both.");
            }

            // The start position is taken only after the checks above, so a refused write leaves
            // no trace in the buffer or the fragment list.
            _current.Fragments ??= new List<Fragment>();

            return _buffer.Position;
        }

        private void AddFragment(Type type, long start)
        {
            // Flush first so the buffer's position accounts for every byte of this write.
            _bufferWriter.Flush();

            // The cast to int assumes a single write stays below 2 GiB; the reader rejects
            // negative lengths.
            _current!.Fragments!.Add(new Fragment(type, (int)(_buffer.Position - start)));
        }
    }
}
