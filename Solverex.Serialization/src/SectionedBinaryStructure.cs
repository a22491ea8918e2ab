using System;
using System.Collections.Generic;
using System.IO;

namespace Solverex.Serialization
{
    /// <summary>
    /// A fragment's recorded type and size, as written by <see cref="SectionedBinaryWriter"/>.
    ///
    /// Where the payload starts is only knowable once the header ahead of it is fully parsed, so a
    /// record holds no position.
    /// </summary>
    public readonly record struct FragmentRecord(string TypeName, int Length)
    {
        /// <summary>
        /// The type name without its assembly, since assembly names change between builds and are
        /// therefore a poor identity on their own.
        /// </summary>
        public string SimpleTypeName
        {
            get
            {
                var comma = TypeName.IndexOf(',');
                // For example, "System.Int32, System.Private.CoreLib" becomes "System.Int32". A
                // name with no comma is returned unchanged.
                return comma < 0 ? TypeName : TypeName.Substring(0, comma).Trim();
            }
        }

        public string ShortTypeName
        {
            get
            {
                var name = SimpleTypeName;
                var dot = name.LastIndexOf('.');
                // For example, "System.Int32" becomes "Int32". A name with no dot is returned
                // whole.
                return dot < 0 ? name : name.Substring(dot + 1);
            }
        }
    }

    /// <summary>
    /// One node of the recorded structure.
    ///
    /// Offsets are only knowable once the header has been read in full, because everything before
    /// the data region has variable length. A node therefore starts unplaced and
    /// <see cref="SectionedBinaryStructure"/> fixes its position afterwards.
    /// </summary>
    public sealed class SectionNode
    {
        public string Name { get; }
        public IReadOnlyList<FragmentRecord> Fragments { get; }
        public IReadOnlyList<SectionNode> Children { get; }

        /// <summary>
        /// Stream position at which this section's own fragment bytes start.
        /// </summary>
        public long DataOffset { get; private set; }

        /// <summary>
        /// Bytes belonging to this section, its descendants included. Nested sections lie inside
        /// this range, after the section's own fragments.
        /// </summary>
        public long DataLength { get; private set; }

        /// <summary>
        /// Bytes in this section's own fragments, excluding everything nested.
        /// </summary>
        public long FragmentLength { get; }

        public long DataEnd => DataOffset + DataLength;

        internal SectionNode(string name, List<FragmentRecord> fragments, List<SectionNode> children)
        {
            Name = name;
            Fragments = fragments;
            Children = children;

            long own = 0;
            // Summed as long, so many int-sized fragments cannot overflow the total.
            for (int i = 0; i < fragments.Count; i++) own += fragments[i].Length;
            FragmentLength = own;
        }

        /// <summary>
        /// Descends by a '/'-separated path of section names, ignoring empty segments.
        /// </summary>
        public SectionNode? Find(string relativePath)
        {
            if (relativePath == null) throw new ArgumentNullException(nameof(relativePath));

            // Empty segments are dropped, so "a//b" and "/a/b/" both descend a then b. An empty
            // path returns this node.
            var parts = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var node = this;

            foreach (var part in parts)
            {
                SectionNode? next = null;
                foreach (var child in node.Children)
                {
                    // The first child with a matching name is used, so a later sibling that shares
                    // the name can never be reached by path.
                    if (string.Equals(child.Name, part, StringComparison.Ordinal))
                    {
                        next = child;
                        break;
                    }
                }

                if (next == null) return null;
                node = next;
            }

            return node;
        }

        public IEnumerable<SectionNode> DescendantsAndSelf()
        {
            yield return this;

            foreach (var child in Children)
            {
                foreach (var node in child.DescendantsAndSelf())
                    yield return node;
            }
        }

        /// <summary>
        /// Renders the subtree as an indented listing, matching the shape
        /// <see cref="SectionedBinaryReader.GenerateFileFormatDocumentation"/> produces.
        /// </summary>
        public string ToDocumentation()
        {
            var builder = new System.Text.StringBuilder();
            Describe(this, builder, 0);
            return builder.ToString();
        }

        private static void Describe(SectionNode section, System.Text.StringBuilder builder, int indentLevel)
        {
            var indent = new string(' ', indentLevel * 2);
            builder.Append(indent).Append("Section: ").Append(section.Name)
                   .Append(" [offset ").Append(section.DataOffset)
                   .Append(", length ").Append(section.DataLength).AppendLine("]");

            foreach (var fragment in section.Fragments)
            {
                builder.Append(indent).Append("  Fragment: ").Append(fragment.ShortTypeName)
                       .Append(" (").Append(fragment.Length).AppendLine(" bytes)");
            }

            foreach (var child in section.Children)
                Describe(child, builder, indentLevel + 1);
        }

        /// <summary>
        /// Lays this subtree out at <paramref name="cursor"/> in writer order: a section's own
        /// fragments first, its children after, with every nested extent contained within its
        /// parent's. Returns the first offset past this subtree.
        /// </summary>
        internal long AssignOffsets(long cursor)
        {
            // Example: with cursor 100, 8 bytes of own fragments, and two children of 4 and 6
            // bytes, the children start at 108 and 112, and this section gets DataLength 18 with
            // DataEnd 118.
            DataOffset = cursor;
            cursor += FragmentLength;

            foreach (var child in Children)
                cursor = child.AssignOffsets(cursor);

            // The length is measured from the cursor, so it covers the whole subtree and not only
            // this section's own fragments.
            DataLength = cursor - DataOffset;
            return cursor;
        }
    }

    /// <summary>
    /// Parsing for the structure header written by <see cref="SectionedBinaryWriter"/>.
    ///
    /// The header starts with a flag telling whether a structure follows. The wire form of a section
    /// is: name, fragment count, then that many (type name, length) pairs, then subsection count
    /// followed by each subsection in order. The data region follows the header; a subsection's
    /// bytes lie inside its parent's extent, after the fragments that precede it.
    /// </summary>
    public static class SectionedBinaryStructure
    {
        /// <summary>
        /// Deepest nesting a container holds. Past this the stream is not a section tree and walking
        /// it would only exhaust the stack, so it is refused rather than followed.
        /// </summary>
        public const int MaximumDepth = 64;

        /// <summary>
        /// Reads the optional structure header. Returns <c>null</c> when the writer recorded none.
        /// </summary>
        public static SectionNode? Parse(BinaryReader reader)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));
            if (!reader.BaseStream.CanSeek)
            {
                throw new ArgumentException(
                    "The structure header records lengths, and turning those into offsets requires knowing where the data region begins; that position comes from the stream, so it must be seekable.",
                    nameof(reader));
            }

            var present = reader.ReadBoolean();
            if (!present) return null;

            var root = ReadSection(reader, depth: 0);
            // Offsets are absolute stream positions starting where the header ended, which is why
            // the stream has to be seekable and already positioned.
            root.AssignOffsets(reader.BaseStream.Position);
            return root;
        }

        private static SectionNode ReadSection(BinaryReader reader, int depth)
        {
            // Depth 0 is the root, so up to MaximumDepth + 1 levels are accepted before this
            // throws.
            if (depth > MaximumDepth)
            {
                throw new InvalidDataException(
                    $"Section nesting exceeds {MaximumDepth} levels, which no document this container is used for reaches. The header is corrupt, or the stream is not a sectioned container.");
            }

            var name = reader.ReadString();

            var fragmentCount = reader.ReadInt32();
            if (fragmentCount < 0)
                throw new InvalidDataException($"Section '{name}' declares {fragmentCount} fragments.");

            // The capacity is capped because the count comes from the file; a corrupt huge count
            // would otherwise allocate up front before any record has been read. The list still
            // grows past the cap when there really are more entries.
            var fragments = new List<FragmentRecord>(Math.Min(fragmentCount, 1024));
            for (int i = 0; i < fragmentCount; i++)
            {
                var typeName = reader.ReadString();
                var length = reader.ReadInt32();
                if (length < 0)
                    throw new InvalidDataException($"Fragment {i} of section '{name}' declares a length of {length} bytes.");

                fragments.Add(new FragmentRecord(typeName, length));
            }

            var subsectionCount = reader.ReadInt32();
            if (subsectionCount < 0)
                throw new InvalidDataException($"Section '{name}' declares {subsectionCount} subsections.");

            var children = new List<SectionNode>(Math.Min(subsectionCount, 1024));
            for (int i = 0; i < subsectionCount; i++)
                children.Add(ReadSection(reader, depth + 1));

            // The check comes after the children have been read, so a corrupt subtree is reported
            // before this rule is applied.
            if (fragments.Count > 0 && children.Count > 0)
            {
                throw new InvalidDataException(
                    $"Section '{name}' declares both {fragments.Count} fragments and {children.Count} subsections. A section holds one or the other; the header does not record which came first in the data, so its bytes cannot be located.");
            }

            return new SectionNode(name, fragments, children);
        }
    }
}
