using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using DiOS.Contracts.DiDS.Abstraction;
using DiOS.Contracts.DiDS.GUI;
using DiOS.Contracts.DiDS.Polymorphism;

namespace DiOS.Contracts.DiDS.Serialization
{
    /// <summary>
    /// The single JSON entry point for every DiDS file. Reading and writing go through the same
    /// options object, because a document written with one set of options and read with another
    /// is how legacy fields start to leak into current documents.
    /// </summary>
    #region public static class DiDSSerializer

    public static class DiDSSerializer
    {
        /// <summary>
        /// Bytes read before deciding that a file is not a DiDS document. Documents carry an
        /// `EditorAttributes` block ahead of the version fields, so the probe has to reach past it
        /// while still keeping file browsing cheap.
        /// </summary>
        public const int HeaderProbeBytes = 8192;

        /// <summary>
        /// Builds the one options instance used for reading and writing. Polymorphism is resolved from
        /// the discriminator on `DiDSJSONNodeData`, never from runtime type inference. `NumberHandling`
        /// keeps non-finite floats readable.
        /// </summary>
        private static JsonSerializerOptions GetOptions(Assembly[] pluginAssemblies)
        {
            // A fresh options instance is built per call, so each call registers derived types
            // only from the assemblies passed to that call.
            JsonSerializerOptions options = new JsonSerializerOptions();
            // The polymorphism resolver comes first so it answers for DiDSJSONNodeData, and the
            // default resolver handles every other type.
            IJsonTypeInfoResolver[] resolvers = [
                new DiDSPolymorphismResolver(pluginAssemblies),
                new DefaultJsonTypeInfoResolver()
            ];
            options.TypeInfoResolver = JsonTypeInfoResolver.Combine(resolvers);
            options.WriteIndented = true;
            // Without this flag, a NaN or infinite float in a node field would fail the whole read
            // or write.
            options.NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals;
            // Public fields on models are serialized as well as properties; turning this off would
            // silently drop field-held data.
            options.IncludeFields = true;
            return options;
        }

        /// <summary>
        /// Writes the document. `UnreadableNode` placeholders are replaced by the original records they
        /// preserve, so a node whose model is not available survives the round trip unchanged.
        /// </summary>
        public static void Save(this DiDSJSONDocument document, string filePath, Assembly[] pluginAssemblies)
        {
            // The serializer writes the placeholder records first; the unwrap step then swaps each
            // one back for the record it preserves.
            string json = JsonSerializer.Serialize(document, GetOptions(pluginAssemblies));
            File.WriteAllText(filePath, UnwrapPreservedNodeRecords(json));
        }

        /// <summary>
        /// Reads a document. Node records whose implementation type is not among the supplied
        /// assemblies are wrapped as `UnreadableNode` before deserialization — otherwise a document
        /// carrying one node from a plugin the reader does not have fails as a whole rather than
        /// arriving with that node marked unavailable.
        /// </summary>
        public static DiDSJSONDocument Load(string filePath, Assembly[] pluginAssemblies)
        {
            // Wrapping has to happen before Deserialize, because an unknown discriminator throws
            // once the polymorphic reader sees it.
            string json = WrapUnknownNodeRecords(File.ReadAllText(filePath), pluginAssemblies);
            return JsonSerializer.Deserialize<DiDSJSONDocument>(json, GetOptions(pluginAssemblies))!;
        }

        /// <summary>
        /// Serializes a value object that is not a full DiDS document with the shared options.
        /// </summary>
        public static string Serialize(object value, Assembly[] pluginAssemblies) =>
            JsonSerializer.Serialize(value, GetOptions(pluginAssemblies));

        /// <summary>
        /// Replaces every node record in <paramref name="json"/> whose implementation type is not known
        /// to the supplied assemblies with an `UnreadableNode` record that keeps the original JSON.
        /// </summary>
        private static string WrapUnknownNodeRecords(string json, Assembly[] pluginAssemblies)
        {
            // A document without a Graphs array is returned as it stands, so the deserializer
            // reports any problem with it.
            JsonNode? document = JsonNode.Parse(json);
            if (document?["Graphs"] is not JsonArray graphs)
                return json;

            System.Collections.Generic.HashSet<string> known =
                DiDSPolymorphismResolver.KnownDiscriminators(pluginAssemblies);
            bool changed = false;
            foreach (JsonNode? graph in graphs)
            {
                if (graph?["Nodes"] is not JsonArray nodes)
                    continue;

                // Replacing by index keeps each node at its position in the array, so the node
                // order survives the round trip.
                for (int index = 0; index < nodes.Count; index++)
                {
                    if (nodes[index] is not JsonObject record)
                        continue;

                    // A missing or null ImplementationType yields null here and is wrapped too,
                    // with the "declares no type" message.
                    string? discriminator = record["ImplementationType"]?.GetValue<string>();
                    if (discriminator is not null && known.Contains(discriminator))
                        continue;

                    // PreservedJson holds the whole original record as a string, so its fields
                    // need no model to survive until the save unwraps them.
                    JsonObject placeholder = new()
                    {
                        ["ImplementationType"] = DiDSJSONNodeData.UnreadableNodeDiscriminator,
                        ["Message"] = discriminator is null
                            ? "This node record declares no type."
                            : $"No node model for {discriminator}. The package that provides it may not be installed.",
                        ["OriginalImplementationType"] = discriminator,
                        ["PreservedJson"] = record.ToJsonString()
                    };
                    // These shared fields are copied onto the placeholder so the node keeps its
                    // identity and board position while unreadable.
                    foreach (string name in new[] { "Id", "ArchetypeId", "EditorAttributes" })
                    {
                        JsonNode? value = record[name];
                        if (value is not null)
                            placeholder[name] = value.DeepClone();
                    }

                    nodes[index] = placeholder;
                    changed = true;
                }
            }

            // When nothing was wrapped, the original text is returned unchanged, which avoids
            // reformatting it.
            if (!changed)
                return json;

            return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Restores the original record of every `UnreadableNode` placeholder that preserves one,
        /// so saving a document does not discard the data of a node that cannot be shown.
        /// </summary>
        private static string UnwrapPreservedNodeRecords(string json)
        {
            // Cheap probe first: most saves carry no placeholders, so parsing the whole document
            // into a node tree would tax every save to benefit a rare recovery path.
            if (!json.Contains(DiDSJSONNodeData.UnreadableNodeDiscriminator))
                return json;

            JsonNode? document = JsonNode.Parse(json);
            if (document?["Graphs"] is not JsonArray graphs)
                return json;

            foreach (JsonNode? graph in graphs)
            {
                if (graph?["Nodes"] is not JsonArray nodes)
                    continue;

                for (int index = 0; index < nodes.Count; index++)
                {
                    if (nodes[index] is not JsonObject record)
                        continue;
                    if (record["ImplementationType"]?.GetValue<string>()
                        != DiDSJSONNodeData.UnreadableNodeDiscriminator)
                        continue;
                    // A placeholder without PreservedJson, or one whose preserved text is not an
                    // object, stays as a placeholder.
                    if (record["PreservedJson"]?.GetValue<string>() is not { } preserved)
                        continue;
                    if (JsonNode.Parse(preserved) is not JsonObject restored)
                        continue;

                    // Values edited on the placeholder overwrite the preserved copies, so moving
                    // an unreadable node still saves its new position.
                    foreach (string name in new[] { "Id", "ArchetypeId", "EditorAttributes" })
                    {
                        JsonNode? value = record[name];
                        if (value is not null)
                            restored[name] = value.DeepClone();
                    }

                    nodes[index] = restored;
                }
            }

            return document.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Whether the possibly partial DiDS file declares itself as a DiDS document by its version
        /// fields. Reads no more than <see cref="HeaderProbeBytes"/>, so it is safe for scans over large
        /// documents. Stream-based: the admittance check must not allocate a throwaway string for every
        /// `.json` file the host scans.
        /// </summary>
        public static bool FileDeclaresDiDSDocument(string filePath)
        {
            // Null, empty or blank paths are rejected before the file system is touched.
            if (string.IsNullOrWhiteSpace(filePath))
                return false;

            try
            {
                // FileShare.ReadWrite lets the probe open a file that another process has open for
                // writing.
                using var stream = new FileStream(
                    filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                byte[] buffer = new byte[HeaderProbeBytes];
                // ReadAtLeast, not Read: Read may return fewer bytes than the file holds, and decoding
                // a clipped final byte sequence throws away the whole header and rejects the document.
                int length = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                return DeclaresDiDSDocument(buffer.AsSpan(0, length));
            }
            catch (Exception)
            {
                // Any I/O or access failure counts as "not a document", so a scan never throws.
                return false;
            }
        }

        /// <summary>
        /// Whether these leading bytes belong to a DiDS document, judged from its version fields
        /// rather than from the extension. Matches the top-level properties only; a node argument's
        /// own `FileVersion` field one level down does not count.
        /// </summary>
        public static bool DeclaresDiDSDocument(ReadOnlySpan<byte> head)
        {
            // Documents may begin with a UTF-8 byte order mark, which the reader does not accept.
            if (head.Length >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
                head = head[3..];

            bool hasFileVersion = false;
            bool hasFileVersionName = false;

            // isFinalBlock false lets a truncated 8192-byte sample be read up to its cut without
            // being treated as malformed.
            var reader = new Utf8JsonReader(head, isFinalBlock: false, state: default);
            try
            {
                if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject)
                    return false;

                // The loop stops at the first token that is not a top-level property name,
                // including the closing brace.
                while (reader.Read()
                       && reader.CurrentDepth == 1
                       && reader.TokenType == JsonTokenType.PropertyName)
                {
                    bool isFileVersion = reader.ValueTextEquals(nameof(DiDSJSONDocument.FileVersion));
                    bool isFileVersionName = reader.ValueTextEquals(nameof(DiDSJSONDocument.FileVersionName));

                    if (!reader.Read())
                        return false;

                    if (isFileVersion)
                    {
                        // FileVersion must be a non-empty string, while FileVersionName only has
                        // to be a string and may be empty.
                        hasFileVersion = reader.TokenType == JsonTokenType.String
                                         && reader.GetString() is { Length: > 0 };
                    }
                    else if (isFileVersionName)
                    {
                        hasFileVersionName = reader.TokenType == JsonTokenType.String;
                    }
                    else if (!reader.TrySkip())
                    {
                        return false;
                    }

                    // The probe returns as soon as both fields are seen, in either order, without
                    // reading the rest of the header.
                    if (hasFileVersion && hasFileVersionName)
                        return true;
                }
            }
            catch (JsonException)
            {
                // A truncated or non-JSON prefix is expected for large documents probed by a sample.
            }

            return false;
        }
    }

    #endregion
}
