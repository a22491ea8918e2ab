/*
 * Reads and writes a PV1Neo document as a binary stream whose layout is chosen by its format
 * version string: two legacy layouts, a v0.5/v0.6 layout, and one shared layout for v0.7 through
 * v1.7 in which later fields are switched on by version gates. The Serialize and Deserialize entry
 * points wrap a file or stream in the compression helpers and pass its writer or reader to
 * WriteToStream or ReadFromStream. Those handle the document header, packages, archetypes and
 * graphs, and each graph goes through WriteGraph or ReadGraph into the node and connection
 * routines. For any given version, each reader must consume fields in exactly the order its writer
 * emits them. In the v0.7+ layout, one IdentityAssignment is shared across all graphs so node and
 * graph ids keep counting upward.
 */
using Solverex.Abstraction;
using Solverex.Compression;
using Solverex.Core.InMemoryAssets;
using Solverex.CoreEngine.Contracts;
using Solverex.CoreEngine.Helpers;
using Solverex.CoreEngine.Runtime;
using Solverex.Interface.Serialization;
using Solverex.Serialization;
using DiOS.Contracts.DiDS.Structures;
using System.Xml.Serialization;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
#pragma warning disable DIANA0037

namespace Solverex.CoreEngine.Document.Neo;

public sealed partial class PV1NeoDocument
{
   /// <summary>
   /// Whether the current file format version is still a work in progress.
   /// </summary>
   public const bool IsCurrentFileFormatStillAWorkInProgress = false;

   /// <summary>
   /// Graphs are written in list order and read back in the same order. In the v1 legacy layout
   /// only the first graph is persisted.
   /// </summary>
   public List<GraphData> Graphs { get; set; } = new List<GraphData>();
   /// <summary>
   /// Archetypes, PackageReferences and LibraryAssets are only persisted by the v0.7+ layout.
   /// Documents read from legacy or v0.5/v0.6 files keep these default empty values.
   /// </summary>
   public List<DiDSJSONNodeArchetype> Archetypes { get; set; } = new List<DiDSJSONNodeArchetype>();
   /// <summary>
   /// FileFormatFullVersionID here selects the layout WriteToStream uses. A document read from an
   /// older file keeps that file's version, so it is written back in the same layout unless this
   /// value is changed first.
   /// </summary>
   public FormatMetadata FormatInformation { get; set; } = new FormatMetadata();
   public DocumentMetadata DocumentInformation { get; set; } = new DocumentMetadata();
   public PackageInformation PackageReferences { get; set; } = new PackageInformation();
   public EmbeddedAssetManager LibraryAssets { get; set; } = new EmbeddedAssetManager();

   public static void Serialize(string filePath, PV1NeoDocument document)
   {
      // File.Create truncates an existing file. The using declaration closes the file only after
      // the nested Serialize call has written everything.
      using var memStream = File.Create(filePath);
      Serialize(memStream, document);
   }

   public static void Serialize(Stream source, PV1NeoDocument document)
   {
      // The compressing wrapper is disposed when this method returns, which is after WriteToStream
      // has emitted the whole document.
      using var outputStreamProcessor = new SimpleCompressedStream(source);
      WriteToStream(outputStreamProcessor.Writer, document);
   }

   public static PV1NeoDocument Deserialize(string filePath)
   {
      using var fileStream = File.OpenRead(filePath);
      return Deserialize(fileStream);
   }

   public static PV1NeoDocument Deserialize(Stream source)
   {
      var inputStreamProcessor = new SimpleDecompressedStream(source);
      // No renames are applied and no header refusal is requested, so every version ReadFromStream
      // can route is accepted.
      return ReadFromStream(inputStreamProcessor.Reader, _UpgradeRenames: null);
   }

   /// <summary>
   /// Opens a file for the app: no upgrade renames are applied, and a file written in a known format
   /// version other than the current one is refused as soon as its header is read.
   /// </summary>
   public static PV1NeoDocument DeserializeForOpening(Stream source)
   {
      var inputStreamProcessor = new SimpleDecompressedStream(source);
      // The refusal test runs on the second header string before any layout is chosen. For legacy
      // files that string holds the editor version, not the format version.
      return ReadFromStream(inputStreamProcessor.Reader, _UpgradeRenames: null, RefuseOlderVersionFromTheHeader: true);
   }

   /// <summary>
   /// Loads a document ahead of rewriting it in the current format: the renames in
   /// <see cref="UnreleasedUpgradeRenames"/> are applied to each graph's metadata as it is read.
   /// </summary>
   public static PV1NeoDocument DeserializeForUpgrade(Stream source)
   {
      var inputStreamProcessor = new SimpleDecompressedStream(source);
      // Only graph metadata YAML is rewritten by these renames. All binary fields are read
      // unchanged.
      return ReadFromStream(inputStreamProcessor.Reader, _UpgradeRenames: UnreleasedUpgradeRenames);
   }

   private static void WriteToStream(BinaryWriter writer, PV1NeoDocument document)
   {
      // Each case writes a complete layout, and the matching reader branch in ReadFromStream must
      // read those fields in the same order. Any version without a case falls to the default
      // throw.
      switch (document.FormatInformation.FileFormatFullVersionID)
      {
         case LegacyFileVersion1VersionString:
         {
            // Legacy layouts start with the three editor fields. ReadFromStream therefore reads
            // them as its first three strings and then reinterprets them in the legacy branch.
            writer.Write(document.FormatInformation.EditorName);
            writer.Write(document.FormatInformation.EditorVersion);
            writer.Write(document.FormatInformation.EditorDescription);
            writer.Write(document.FormatInformation.FileformatIdentifier);
            writer.Write(document.FormatInformation.FileFormatFullVersionID);
            writer.Write(document.FormatInformation.Remark);
            writer.Write(document.DocumentInformation.Title);
            writer.Write(document.DocumentInformation.Author);
            writer.Write(document.DocumentInformation.Description);
            // Only the calendar date is stored, so the time of day is lost on a round trip; the
            // reader restores it with DateTime.Parse.
            writer.Write((document.DocumentInformation.CreationTime).ToString("yyyy-MM-dd"));
            writer.Write((document.DocumentInformation.UpdateTime).ToString("yyyy-MM-dd"));
            writer.Write(document.DocumentInformation.Revision);
            // First throws InvalidOperationException when Graphs is empty. The v1 layout stores
            // exactly one graph and no graph count, and any further graphs are dropped.
            var _FirstGraph = document.Graphs.First();
            WriteGraph(writer, _FirstGraph, document.FormatInformation.FileFormatFullVersionID);
            break;
         }

         case LegacyFileVersion2VersionString:
         {
            writer.Write(document.FormatInformation.EditorName);
            writer.Write(document.FormatInformation.EditorVersion);
            writer.Write(document.FormatInformation.EditorDescription);
            writer.Write(document.FormatInformation.FileformatIdentifier);
            writer.Write(document.FormatInformation.FileFormatFullVersionID);
            writer.Write(document.FormatInformation.Remark);
            writer.Write(document.DocumentInformation.Title);
            writer.Write(document.DocumentInformation.Author);
            writer.Write(document.DocumentInformation.Description);
            writer.Write((document.DocumentInformation.CreationTime).ToString("yyyy-MM-dd"));
            writer.Write((document.DocumentInformation.UpdateTime).ToString("yyyy-MM-dd"));
            writer.Write(document.DocumentInformation.Revision);
            // The graph count comes before the graphs so the reader knows how many ReadGraph calls
            // to make.
            writer.Write(document.Graphs.Count);
            foreach (var graph in document.Graphs)
            {
               WriteGraph(writer, graph, document.FormatInformation.FileFormatFullVersionID);
            }
            break;
         }

         case SolverexNeoDOMBinaryFileFormatV0_5VersionString:
         case SolverexNeoDOMBinaryFileFormatV0_6VersionString:
         {
            // From v0.5 on, the header begins with the identifier, the version and the remark.
            // This lets ReadFromStream find the format version in the second string it reads.
            writer.Write(document.FormatInformation.FileformatIdentifier);
            writer.Write(document.FormatInformation.FileFormatFullVersionID);
            writer.Write(document.FormatInformation.Remark);
            writer.Write(document.FormatInformation.EditorName);
            writer.Write(document.FormatInformation.EditorVersion);
            writer.Write(document.FormatInformation.EditorDescription);
            writer.Write(document.FormatInformation.EditorProperties);
            writer.Write(document.DocumentInformation.Title);
            writer.Write(document.DocumentInformation.Author);
            writer.Write(document.DocumentInformation.Description);
            writer.Write((document.DocumentInformation.CreationTime).ToString("yyyy-MM-dd"));
            writer.Write((document.DocumentInformation.UpdateTime).ToString("yyyy-MM-dd"));
            writer.Write(document.DocumentInformation.Revision);
            writer.Write(document.Graphs.Count);
            foreach (var graph in document.Graphs)
            {
               WriteGraph(writer, graph, document.FormatInformation.FileFormatFullVersionID);
            }
            break;
         }
		  
		// Every version from v0.7 to v1.7 shares this body, and the case order does not matter.
		// Differences between these versions come only from the Carries* gates inside the body.
		case SolverexNeoDOMBinaryFileFormatV1_6VersionString:
		case SolverexNeoDOMBinaryFileFormatV0_7VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_7VersionString:
		case SolverexNeoDOMBinaryFileFormatV0_8VersionString:
		case SolverexNeoDOMBinaryFileFormatV0_9VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_0VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_1VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_2VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_3VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_4VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_5VersionString:
		{
            writer.Write(document.FormatInformation.FileformatIdentifier);
            writer.Write(document.FormatInformation.FileFormatFullVersionID);
            writer.Write(document.FormatInformation.Remark);
            writer.Write(document.FormatInformation.EditorName);
            writer.Write(document.FormatInformation.EditorVersion);
            writer.Write(document.FormatInformation.EditorDescription);
            writer.Write(document.FormatInformation.EditorProperties);
            writer.Write(document.DocumentInformation.Title);
            writer.Write(document.DocumentInformation.Author);
            writer.Write(document.DocumentInformation.Description);
            writer.Write((document.DocumentInformation.CreationTime).ToString("yyyy-MM-dd"));
            writer.Write((document.DocumentInformation.UpdateTime).ToString("yyyy-MM-dd"));
            writer.Write(document.DocumentInformation.Revision);

            // The next-id counters and the three document fields that follow are each gated
            // separately. The v1.7 reader checks the same gates in this same order, so adding a
            // field means adding it at the same point on both sides.
            if (CarriesNodeAndGraphIdentity(document.FormatInformation.FileFormatFullVersionID))
            {
               writer.Write(document.DocumentInformation.NextNodeId);
               writer.Write(document.DocumentInformation.NextGraphId);
            }

            if (CarriesDocumentTypeKind(document.FormatInformation.FileFormatFullVersionID))
            {
               writer.Write((byte)document.DocumentInformation.TypeKind);
            }

            if (CarriesCustomTypeNameFlag(document.FormatInformation.FileFormatFullVersionID))
            {
               writer.Write(document.DocumentInformation.TypeNameIsCustom);
            }

            if (CarriesDocumentTypeName(document.FormatInformation.FileFormatFullVersionID))
            {
               writer.Write(document.DocumentInformation.TypeName);
            }

            // Document-level attributes are written before the package records. When the version
            // predates editor attributes, this call writes nothing.
            WriteEditorAttributes(writer, document.FormatInformation.FileFormatFullVersionID, document.DocumentInformation.EditorAttributes);

            // Each record is preceded by its count. WriteRecord decides per version whether the
            // source is written as free text or as a byte, and whether the resolved version and
            // hash are included.
            writer.Write(document.PackageReferences.PackageRecords.Count);
            for (var i = 0; i < document.PackageReferences.PackageRecords.Count; i++)
            {
                WriteRecord(writer, document.PackageReferences.PackageRecords[i], document.FormatInformation.FileFormatFullVersionID);
            }

            // Archetypes are written before the graphs, matching ReadArchetypes in the reader. For
            // versions before the archetype gate, nothing at all is written here.
            WriteArchetypes(writer, document.FormatInformation.FileFormatFullVersionID, document.Archetypes);

            writer.Write(document.Graphs.Count);
            foreach (var graph in document.Graphs)
            {
               WriteGraph(writer, graph, document.FormatInformation.FileFormatFullVersionID);
            }

            // The embedded asset blob is length-prefixed and is the last item in the stream.
            var _AssetBytes = document.LibraryAssets.GetSerializedBytes();
            writer.Write(_AssetBytes.Length);
            writer.Write(_AssetBytes);
            break;
         }

         default:
            // Reached for any version string without a case, including strings that are not in
            // AllHistoryVersions.
            throw new ArgumentException("Unsupported file version: " + document.FormatInformation.FileFormatFullVersionID);
      }
   }

   private static PV1NeoDocument ReadFromStream(BinaryReader reader, IReadOnlyList<(string From, string To)>? _UpgradeRenames, bool RefuseOlderVersionFromTheHeader = false)
   {
      // All non-legacy layouts start with identifier, version and remark. Legacy layouts start
      // with editor name, editor version and editor description, which land in these variables
      // under the wrong names until the legacy branch reinterprets them.
      var _Identifier = reader.ReadString();
      var _Version = reader.ReadString();
      var _Remark = reader.ReadString();
      // When asked, a known format version other than the current one is refused as soon as the header is read.
      if (RefuseOlderVersionFromTheHeader && AllHistoryVersions.Contains(_Version))
      {
         // This runs for every version listed in AllHistoryVersions; unknown strings skip it and
         // go straight to the switch below.
         RefuseOlderVersion(_Version);
      }
      switch (_Version)
      {
         case SolverexNeoDOMBinaryFileFormatV0_5VersionString:
         case SolverexNeoDOMBinaryFileFormatV0_6VersionString:
         {
            return ReadSolverexDOMBinaryFileFormatV0_5And0_6(_Identifier, _Version, _Remark, reader);
         }
		  
		case SolverexNeoDOMBinaryFileFormatV1_6VersionString:
		case SolverexNeoDOMBinaryFileFormatV0_7VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_7VersionString:
		case SolverexNeoDOMBinaryFileFormatV0_8VersionString:
		case SolverexNeoDOMBinaryFileFormatV0_9VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_0VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_1VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_2VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_3VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_4VersionString:
		case SolverexNeoDOMBinaryFileFormatV1_5VersionString:
		{
            // One reader handles v0.7 through v1.7 and uses the version gates to decide which
            // optional fields are present.
            return ReadSolverexDOMBinaryFileFormatV1_7(_Identifier, _Version, _Remark, reader, _UpgradeRenames);
         }
         default:
         {
            // v0.5 through v1.7 are all routed by the cases above, so a version here that looks
            // like a Solverex DOM string is taken to be newer than this build. Anything else is
            // treated as a legacy file, whose second string is the editor version.
            if (_Version.StartsWith("Solverex") && _Version.Contains("DOM"))
            {
               throw new InvalidOperationException(
                  $"This file was written by a newer Solverex than this build can read: its format version is " +
                  $"'{_Version}', and this build reads up to '{CurrentNeoDOMFileFormatVersionID}'. Open it with " +
                  $"the Solverex that wrote it, or save it back to an older format there.");
            }
            return ReadLegacyNeoFileFormatVersion1AndVersion2(_Identifier, _Version, _Remark, reader);
         }
      }

      // Legacy files start with the editor fields; the format fields follow them.
      PV1NeoDocument ReadLegacyNeoFileFormatVersion1AndVersion2(string editorName, string editorVersion, string editorDescription, BinaryReader legacyReader)
      {
         // The three header strings passed in are the legacy editor fields. The real identifier,
         // version and remark follow them in the stream.
         var _Format = new FormatMetadata
         {
            EditorName = editorName,
            EditorVersion = editorVersion,
            EditorDescription = editorDescription,
            FileformatIdentifier = legacyReader.ReadString(),
            FileFormatFullVersionID = legacyReader.ReadString(),
            Remark = legacyReader.ReadString()
         };
         // If the reinterpreted version is neither legacy id, the stream was not a legacy file and
         // reading stops here instead of misreading the remaining bytes.
         if (_Format.FileFormatFullVersionID != LegacyFileVersion1VersionString && _Format.FileFormatFullVersionID != LegacyFileVersion2VersionString)
         {
            throw new InvalidOperationException("File corrupted. Unexpected file format version/unexpected fields.");
         }
         var _Document = new DocumentMetadata
         {
            Title = legacyReader.ReadString(),
            Author = legacyReader.ReadString(),
            Description = legacyReader.ReadString(),
            CreationTime = DateTime.Parse(legacyReader.ReadString()),
            UpdateTime = DateTime.Parse(legacyReader.ReadString()),
            Revision = legacyReader.ReadInt32()
         };
         var _Graphs = new List<GraphData>();
         // The v1 layout holds a single graph with no count, and the v1.1 legacy layout holds a
         // graph count followed by that many graphs, mirroring the writer.
         if (_Format.FileFormatFullVersionID == LegacyFileVersion1VersionString)
         {
            // No IdentityAssignment is passed, so node ids fall back to position plus one within
            // each graph and a graph without a persisted id gets id 1.
            _Graphs.Add(ReadGraph(legacyReader, _Format.FileFormatFullVersionID));
         }
         else
         {
            var _GraphCount = legacyReader.ReadInt32();
            for (var _Index = 0; _Index < _GraphCount; _Index++)
            {
               _Graphs.Add(ReadGraph(legacyReader, _Format.FileFormatFullVersionID));
            }
         }
         // Packages, archetypes and library assets are not in these layouts, so the document keeps
         // their default empty values.
         return new PV1NeoDocument
         {
            Graphs = _Graphs.ToList(),
            DocumentInformation = _Document,
            FormatInformation = _Format
         };
      }

      PV1NeoDocument ReadSolverexDOMBinaryFileFormatV0_5And0_6(string fileformatIdentifier, string fileFormatVersionString, string remarkText, BinaryReader domReader)
      {
         // Any version other than v0.5 or v0.6 is rejected, and the error lists every readable
         // version.
         if (!new[] { SolverexNeoDOMBinaryFileFormatV0_5VersionString, SolverexNeoDOMBinaryFileFormatV0_6VersionString }.Contains(fileFormatVersionString))
         {
            throw new InvalidOperationException("Unsupported file format. At the moment we can only deal with those file formats: " + string.Join(", ", AllHistoryVersions) + ".");
         }
         var _Format = new FormatMetadata
         {
            FileformatIdentifier = fileformatIdentifier,
            FileFormatFullVersionID = fileFormatVersionString,
            Remark = remarkText,
            EditorName = domReader.ReadString(),
            EditorVersion = domReader.ReadString(),
            EditorDescription = domReader.ReadString(),
            EditorProperties = domReader.ReadString()
         };
         // The v0.5/v0.6 layout stops after the revision and the graphs. There are no id counters,
         // attributes, packages, archetypes or assets to read.
         var _Document = new DocumentMetadata
         {
            Title = domReader.ReadString(),
            Author = domReader.ReadString(),
            Description = domReader.ReadString(),
            CreationTime = DateTime.Parse(domReader.ReadString()),
            UpdateTime = DateTime.Parse(domReader.ReadString()),
            Revision = domReader.ReadInt32()
         };
         var _Graphs = new List<GraphData>();
         var _GraphCount = domReader.ReadInt32();
         for (var _Index = 0; _Index < _GraphCount; _Index++)
         {
            // As in the legacy path, no IdentityAssignment is passed, so ids are assigned per
            // graph starting from 1.
            _Graphs.Add(ReadGraph(domReader, _Format.FileFormatFullVersionID));
         }
         return new PV1NeoDocument
         {
            Graphs = _Graphs.ToList(),
            DocumentInformation = _Document,
            FormatInformation = _Format
         };
      }
   }

   /// <summary>
   /// Reads the shared v0.7+ layout in the same order WriteToStream writes it: editor fields,
   /// document fields, gated document fields, attributes, packages, archetypes, graphs and assets.
   /// </summary>
   private static PV1NeoDocument ReadSolverexDOMBinaryFileFormatV1_7(string fileformatIdentifier, string fileFormatVersionString, string remarkText, BinaryReader reader, IReadOnlyList<(string From, string To)>? _UpgradeRenames)
   {
      var _SupportedVersions = new[]
      {
         SolverexNeoDOMBinaryFileFormatV0_7VersionString,
         SolverexNeoDOMBinaryFileFormatV0_8VersionString,
         SolverexNeoDOMBinaryFileFormatV0_9VersionString,
         SolverexNeoDOMBinaryFileFormatV1_0VersionString,
         SolverexNeoDOMBinaryFileFormatV1_1VersionString,
         SolverexNeoDOMBinaryFileFormatV1_2VersionString,
         SolverexNeoDOMBinaryFileFormatV1_3VersionString,
         SolverexNeoDOMBinaryFileFormatV1_4VersionString,
         SolverexNeoDOMBinaryFileFormatV1_5VersionString,
         SolverexNeoDOMBinaryFileFormatV1_6VersionString,
         SolverexNeoDOMBinaryFileFormatV1_7VersionString,
      };
      // Only v0.7+ ids are accepted here. The error message lists all readable versions, including
      // the ones that other branches handle.
      if (!_SupportedVersions.Contains(fileFormatVersionString))
      {
         throw new InvalidOperationException("Unsupported file format. At the moment we can only deal with those file formats: " + string.Join(", ", AllHistoryVersions) + ".");
      }

      var _Format = new FormatMetadata
      {
         FileformatIdentifier = fileformatIdentifier,
         FileFormatFullVersionID = fileFormatVersionString,
         Remark = remarkText,
         EditorName = reader.ReadString(),
         EditorVersion = reader.ReadString(),
         EditorDescription = reader.ReadString(),
         EditorProperties = reader.ReadString()
      };
      var _Document = new DocumentMetadata
      {
         Title = reader.ReadString(),
         Author = reader.ReadString(),
         Description = reader.ReadString(),
         CreationTime = DateTime.Parse(reader.ReadString()),
         UpdateTime = DateTime.Parse(reader.ReadString()),
         Revision = reader.ReadInt32()
      };
      var _Version = _Format.FileFormatFullVersionID;
      // The gated fields must be checked in the same order as the writer's. If one is skipped,
      // every later read is shifted and decodes garbage.
      if (CarriesNodeAndGraphIdentity(_Version))
      {
         _Document.NextNodeId = reader.ReadInt32();
         _Document.NextGraphId = reader.ReadInt32();
      }
      if (CarriesDocumentTypeKind(_Version))
      {
         _Document.TypeKind = (DocumentTypeKind)reader.ReadByte();
      }
      if (CarriesCustomTypeNameFlag(_Version))
      {
         _Document.TypeNameIsCustom = reader.ReadBoolean();
      }
      if (CarriesDocumentTypeName(_Version))
      {
         _Document.TypeName = reader.ReadString();
      }
      // For versions before the attribute gate this returns an empty dictionary without reading
      // any bytes.
      _Document.EditorAttributes = ReadEditorAttributes(reader, _Version);

      var _Packages = new PackageInformation();
      var _PackageCount = reader.ReadInt32();
      for (var _Index = 0; _Index < _PackageCount; _Index++)
      {
         // ReadRecord throws ApplicationException when the version has no package section, but
         // every version routed here reads a package count first.
         _Packages.PackageRecords.Add(ReadRecord(reader, _Version));
      }

      // Returns an empty list without consuming bytes when the version predates archetypes.
      var _Archetypes = ReadArchetypes(reader, _Version);

      // Files without persisted counters leave NextNodeId and NextGraphId at 0, so Math.Max starts
      // them at 1. A stored value of 12 is used as is.
      var _Identity = new IdentityAssignment
      {
         NextNodeId = Math.Max(1, _Document.NextNodeId),
         NextGraphId = Math.Max(1, _Document.NextGraphId)
      };
      var _Graphs = new List<GraphData>();
      var _GraphCount = reader.ReadInt32();
      for (var _Index = 0; _Index < _GraphCount; _Index++)
      {
         // The same IdentityAssignment is passed to every graph, so ids assigned to one graph are
         // never reused in a later graph read from this stream.
         _Graphs.Add(ReadGraph(reader, _Version, _Identity, _UpgradeRenames));
      }
      // Keep the allocator ahead of every node id actually present in the file.
      foreach (var graph in _Graphs)
      {
         // ReadGraph always assigns Nodes, so the null-forgiving access holds for graphs produced
         // here.
         foreach (var node in graph.Nodes!)
         {
            // Passing 0 as the graph id never moves NextGraphId, because it is at least 1. For
            // example, a stored NextNodeId of 5 with a node id of 9 in the file ends up as 10.
            _Identity.Observe(node.Id, 0);
         }
      }
      // The counters are copied back so that a document saved later continues after the largest id
      // seen or assigned while reading.
      _Document.NextNodeId = _Identity.NextNodeId;
      _Document.NextGraphId = _Identity.NextGraphId;

      var _AssetLength = reader.ReadInt32();
      // The asset blob is length-prefixed and is read last, matching the writer.
      var _Assets = EmbeddedAssetManager.FromSerializedBytes(reader.ReadBytes(_AssetLength));

      return new PV1NeoDocument
      {
         Graphs = _Graphs.ToList(),
         Archetypes = _Archetypes,
         DocumentInformation = _Document,
         FormatInformation = _Format,
         PackageReferences = _Packages,
         LibraryAssets = _Assets
      };
   }

   #region Format Readers/Writers

   /// <summary>
   /// Writes one graph as its YAML metadata string, then its editor attributes, then its nodes and
   /// connections. ReadGraph reads them back in that order.
   /// </summary>
   private static void WriteGraph(BinaryWriter writer, GraphData graph, string fileVersion)
   {
      // Graph metadata is written as YAML in the formats that carry it.
      if (CarriesGraphMetadata(fileVersion))
      {
         // The serializer omits default values, so fields such as a ContainingGraphId of 0 or a
         // false IsEntryGraph are absent from the YAML and take their defaults when read back.
         var _GraphInformation = DefaultingYAMLSerializer.Serialize(graph.GraphInformation);
         writer.Write(_GraphInformation);
      }
      WriteEditorAttributes(writer, fileVersion, graph.EditorAttributes);
      WriteGraphNodesAndConnections(fileVersion, writer, graph.Nodes, graph.Connections);
   }

   /// <summary>
   /// Internal/helper function to write nodes and connections.
   /// Connections reference nodes by node id, or by array position in formats before v0.9.
   /// </summary>
   public static void WriteGraphNodesAndConnections(string formatVersion, BinaryWriter writer, NodeData[] nodes, ConnectionData[] connections)
   {
      // A version unknown to this build would fall through every feature gate below to the oldest
      // shape, so refuse it here.
      if (!AllHistoryVersions.Contains(formatVersion))
      {
         throw new InvalidOperationException(
            $"Unknown format version '{formatVersion}': this build writes up to '{CurrentNeoDOMFileFormatVersionID}'.");
      }
      // The node count is written first, followed by each node's gated id, archetype id and
      // prototype, its implementation type, members, attributes and custom data, in the order
      // ReadGraphNodesAndConnections expects.
      writer.Write(nodes.Length);
      foreach (var node in nodes)
      {
         // v0.9 makes node identity explicit.
         if (CarriesNodeAndGraphIdentity(formatVersion))
         {
            writer.Write(node.Id);
         }
         if (CarriesNodeArchetypes(formatVersion))
         {
            writer.Write(node.ArchetypeId);
         }
         // Prototype is only written from v0.7 onwards.
         if (CarriesNodePrototype(formatVersion))
         {
            writer.Write(node.Prototype);
         }
         writer.Write(node.ParcelNExTNodeImplementationType);
         // Write the number of members
         writer.Write(node.NodeMembers.Length);

         // Write each member
         foreach (var member in node.NodeMembers)
         {
            var (memberName, memberType, memberData) = member;

            // Write member name
            writer.Write(memberName);

            if (CarriesTypedNodeMembers(formatVersion))
            {
               // A null or empty member type is written as UnspecifiedMemberType, so the reader
               // always finds a non-empty type string.
               var resolvedMemberType = string.IsNullOrEmpty(memberType) ? UnspecifiedMemberType : memberType;
               writer.Write(resolvedMemberType);
            }

            // Write member data
            writer.Write(memberData.Length); // Store the length of the byte array first
            // Member data is length-prefixed so the reader can take exactly that many bytes
            // without knowing the member's type.
            writer.Write(memberData);        // Write the actual byte array
         }
         WriteEditorAttributes(writer, formatVersion, node.EditorAttributes);
         if (CarriesNodeCustomData(formatVersion))
         {
            // Each custom entry is written as its key, a type identifier and length-prefixed
            // bytes. The reader can therefore skip an entry whose type it cannot resolve and still
            // stay aligned.
            writer.Write(node.CustomData.Count);
            foreach (var dataEntry in node.CustomData)
            {
               var key = dataEntry.Key;
               var serializableData = dataEntry.Value;

               // Get the type identifier for the serializable data.
               string typeIdentifier = TypeSerializationHelperStatic.GetTypeIdentifier(serializableData.GetType());
               byte[] serializedData = serializableData.SerializeIntoBytes();
               writer.Write(key);
               writer.Write(typeIdentifier);
               writer.Write(serializedData.Length);
               writer.Write(serializedData);
            }
         }
      }

      // Formats before v0.9 reference nodes by their array position.
      var _NodeAddressByPosition = new Dictionary<int, int>();
      // With identity formats this returns the node id itself. Otherwise it returns the node's
      // position in the nodes array, or -1 when no node has that id; the reader turns an
      // out-of-range position into id 0.
      int Address(int nodeId)
      {
         return CarriesNodeAndGraphIdentity(formatVersion) ? nodeId : (_NodeAddressByPosition.TryGetValue(nodeId, out var position) ? position : -1);
      }
      if (!CarriesNodeAndGraphIdentity(formatVersion))
      {
         // Example: nodes with ids 7 and 3 map to positions 0 and 1, so a connection from id 3 is
         // written as 1. If two nodes share an id, the later position is kept.
         for (var translationIndex = 0; translationIndex < nodes.Length; translationIndex++)
         {
            _NodeAddressByPosition[nodes[translationIndex].Id] = translationIndex;
         }
      }
      // Each connection is written as source address, source pin, destination address and
      // destination pin, with an optional payload after them.
      writer.Write(connections.Length);
      foreach (var connection in connections)
      {
         writer.Write(Address(connection.SourceNodeId)); // nodeID
         writer.Write(connection.SourcePin); // pinID
         writer.Write(Address(connection.DestinationNodeId)); // nodeID
         writer.Write(connection.DestinationPin); // pinID
         if (CarriesConnectionPayloads(formatVersion))
         {
            // A presence flag comes before the payload. The reader checks that flag before reading
            // the name, the condition graph id and the priority in this same order.
            writer.Write(connection.TransitionPayload != null);
            if (connection.TransitionPayload != null)
            {
               WriteNullableString(writer, connection.TransitionPayload.TransitionName);
               writer.Write(connection.TransitionPayload.ConditionGraphId);
               writer.Write(connection.TransitionPayload.Priority);
            }
         }
      }
   }

   /// <summary>
   /// Reads one graph in the order WriteGraph writes it. When an IdentityAssignment is given, graph
   /// and node ids are drawn from it or recorded in it.
   /// </summary>
   private static GraphData ReadGraph(BinaryReader reader, string fileVersion, IdentityAssignment? _Identity = null, IReadOnlyList<(string From, string To)>? _UpgradeRenames = null)
   {
      var graph = new GraphData();

      if (CarriesGraphMetadata(fileVersion))
      {
         var _GraphInformation = reader.ReadString();
         // Upgrade renames are applied textually before the metadata is deserialized.
         foreach (var (_From, _To) in _UpgradeRenames ?? Array.Empty<(string, string)>())
         {
            // The renames are ordinal text replacements on the raw YAML. For example,
            // "ProceduralContextType: X" becomes "ProceduralBaseType: X" before deserialization
            // sees it.
            _GraphInformation = _GraphInformation.Replace(_From, _To, StringComparison.Ordinal);
         }
         graph.GraphInformation = ReadGraphMetadata(_GraphInformation, fileVersion);
      }
      // For versions before the attribute gate this returns an empty dictionary without reading
      // any bytes.
      graph.EditorAttributes = ReadEditorAttributes(reader, fileVersion);
      // A graph without a persisted id takes a fresh one; otherwise its id is recorded so later ids don't collide.
      if (graph.GraphInformation.Id == 0)
      {
         graph.GraphInformation.Id = _Identity?.TakeGraphId() ?? 1;
      }
      else
      {
         // Passing 0 as the node id leaves the node counter unchanged, because that counter is at
         // least 1. A graph id of 4 raises NextGraphId to 5 if it was lower.
         _Identity?.Observe(0, graph.GraphInformation.Id);
      }
      // Nodes read from formats without ids draw their ids from the same IdentityAssignment, and
      // connections are translated to those ids.
      ReadGraphNodesAndConnections(fileVersion, reader, out var nodes, out var connections, _Identity);
      graph.Nodes = nodes;
      graph.Connections = connections;

      return graph;
   }

   private static PackageRecord ReadRecord(BinaryReader reader, string fileVersion)
   {
      if (!CarriesPackageRecords(fileVersion))
      {
         // Record reading makes no sense for a version without a package section, so it fails
         // rather than misreading bytes.
         throw new ApplicationException($"The {fileVersion} format has no package declaration section to read.");
      }
      var type = (PackageType)reader.ReadByte();
      var name = reader.ReadString();
      var requestedVersion = ReadNullableString(reader);
      // v0.7 stores free text that MapLegacyPackageSource converts, and an unknown label becomes
      // Unspecified. Later versions store the enum as a single byte.
      var source = UsesFreeTextPackageSource(fileVersion)
         ? MapLegacyPackageSource(reader.ReadString())
         : (PackageSourceKind)reader.ReadByte();
      var hintPath = ReadNullableString(reader);
      // Both values stay null for versions before the resolved-identity gate, because nothing was
      // written for them.
      var resolvedVersion = CarriesResolvedPackageIdentity(fileVersion) ? ReadNullableString(reader) : null;
      var contentHash = CarriesResolvedPackageIdentity(fileVersion) ? ReadNullableString(reader) : null;
      return new PackageRecord(type, name, requestedVersion, source, hintPath, ResolvedVersion: resolvedVersion, ContentHash: contentHash);
   }

   /// <summary>
   /// Writes the archetype count, then each archetype's id, strings, gated declaring document,
   /// input and output pins, and gated generic arguments. ReadArchetypes reads them in the same
   /// order.
   /// </summary>
   private static void WriteArchetypes(BinaryWriter writer, string formatVersion, List<DiDSJSONNodeArchetype> archetypes)
   {
      static void WritePins(BinaryWriter writer, DiDSJSONArchetypePin[] pins)
      {
         writer.Write(pins.Length);
         foreach (var pin in pins)
         {
            // Null pin strings are written as empty strings, and ReadPins turns empty strings back
            // into null.
            writer.Write(pin.Name ?? string.Empty);
            writer.Write(pin.TypeName ?? string.Empty);
            writer.Write(pin.IsGenericSelector);
            WriteNullableString(writer, pin.DeclaredDefault);
         }
      }

      // Archetypes are only written from v0.9 onwards.
      if (!CarriesNodeArchetypes(formatVersion))
      {
         return;
      }
      writer.Write(archetypes.Count);
      foreach (var archetype in archetypes)
      {
         // The archetype id written here is what NodeData.ArchetypeId refers to; 0 on a node means
         // it has no archetype.
         writer.Write(archetype.Id);
         writer.Write(archetype.SymbolIdentifier ?? string.Empty);
         writer.Write(archetype.Title ?? string.Empty);
         writer.Write(archetype.DeclaringTypeName ?? string.Empty);
         // v1.6 appends the declaring document.
         if (CarriesArchetypeDeclaringDocument(formatVersion))
         {
            writer.Write(archetype.DeclaringDocument ?? string.Empty);
         }
         WritePins(writer, archetype.Inputs);
         WritePins(writer, archetype.Outputs);
         if (CarriesGenericArgumentsAsNodeProperty(formatVersion))
         {
            // A null list is written as a count of 0, and the reader turns a count of 0 back into
            // null, so null and empty round-trip to the same value.
            var genericArguments = archetype.GenericParameters ?? Array.Empty<string>();
            writer.Write(genericArguments.Length);
            foreach (var argument in genericArguments)
            {
               writer.Write(argument);
            }
         }
      }
   }

   /// <summary>
   /// Returns an empty list without reading bytes for versions before the archetype gate. Otherwise
   /// it reads fields in the exact order WriteArchetypes writes them.
   /// </summary>
   private static List<DiDSJSONNodeArchetype> ReadArchetypes(BinaryReader reader, string formatVersion)
   {
      static DiDSJSONArchetypePin[] ReadPins(BinaryReader reader)
      {
         var count = reader.ReadInt32();
         var pins = new DiDSJSONArchetypePin[count];
         for (var pinIndex = 0; pinIndex < count; pinIndex++)
         {
            pins[pinIndex] = new DiDSJSONArchetypePin
            {
               Name = EmptyAsNull(reader.ReadString()),
               TypeName = EmptyAsNull(reader.ReadString()),
               IsGenericSelector = reader.ReadBoolean(),
               DeclaredDefault = ReadNullableString(reader)
            };
         }
         return pins;
      }

      var archetypes = new List<DiDSJSONNodeArchetype>();
      if (!CarriesNodeArchetypes(formatVersion))
      {
         return archetypes;
      }
      var archetypeCount = reader.ReadInt32();
      for (var i = 0; i < archetypeCount; i++)
      {
         var archetype = new DiDSJSONNodeArchetype
         {
            Id = reader.ReadInt32(),
            SymbolIdentifier = reader.ReadString(),
            Title = EmptyAsNull(reader.ReadString()),
            DeclaringTypeName = EmptyAsNull(reader.ReadString()),
            DeclaringDocument = CarriesArchetypeDeclaringDocument(formatVersion) ? EmptyAsNull(reader.ReadString()) : null,
            Inputs = ReadPins(reader),
            Outputs = ReadPins(reader)
         };
         if (CarriesGenericArgumentsAsNodeProperty(formatVersion))
         {
            var genericCount = reader.ReadInt32();
            var genericArguments = new string[genericCount];
            for (var argumentIndex = 0; argumentIndex < genericCount; argumentIndex++)
            {
               genericArguments[argumentIndex] = reader.ReadString();
            }
            // An empty generic list is stored as null, matching archetypes that declare no
            // generics.
            archetype.GenericParameters = genericCount == 0 ? null : genericArguments;
         }
         archetypes.Add(archetype);
      }
      return archetypes;
   }

   private static string? EmptyAsNull(string? value)
   {
      // Both null and "" become null, so a value that is stored as an empty string cannot be told
      // apart from a missing one.
      return string.IsNullOrEmpty(value) ? null : value;
   }

   /// <summary>
   /// Each attribute is written as its key, a flag byte listing the shapes present, then only those
   /// values, in the fixed order number, boolean, text, numbers. Nothing is written for versions
   /// before the attribute gate.
   /// </summary>
   private static void WriteEditorAttributes(BinaryWriter writer, string formatVersion, Dictionary<string, DiDSJSONEditorValue> attributes)
   {
      // Editor attributes are only written from v0.9 onwards.
      if (!CarriesEditorAttributes(formatVersion))
      {
         return;
      }
      // A null dictionary is written as a count of 0 and reads back as an empty dictionary.
      var _Values = attributes ?? new Dictionary<string, DiDSJSONEditorValue>();
      writer.Write(_Values.Count);
      foreach (var _Entry in _Values)
      {
         // A null value is written as a default value with no shapes, which is just the key and a
         // zero byte. It reads back as an empty DiDSJSONEditorValue, not as null.
         var _Value = _Entry.Value ?? new DiDSJSONEditorValue();
         var _Shapes = EditorValueShapes.None;
         if (_Value.Number.HasValue)
         {
            _Shapes |= EditorValueShapes.Number;
         }
         if (_Value.Boolean.HasValue)
         {
            _Shapes |= EditorValueShapes.Boolean;
         }
         if (_Value.Text is not null)
         {
            _Shapes |= EditorValueShapes.Text;
         }
         if (_Value.Numbers is not null)
         {
            _Shapes |= EditorValueShapes.Numbers;
         }
         writer.Write(_Entry.Key);
         // Example: a value with Number 2.5 and Text "a" gets flags 1 | 4 = 5, then the double 2.5
         // and the string "a" follow.
         writer.Write((byte)_Shapes);
         if (_Shapes.HasFlag(EditorValueShapes.Number))
         {
            writer.Write(_Value.Number!.Value);
         }
         if (_Shapes.HasFlag(EditorValueShapes.Boolean))
         {
            writer.Write(_Value.Boolean!.Value);
         }
         if (_Shapes.HasFlag(EditorValueShapes.Text))
         {
            writer.Write(_Value.Text!);
         }
         if (_Shapes.HasFlag(EditorValueShapes.Numbers))
         {
            writer.Write(_Value.Numbers!.Length);
            // The array is written as its length followed by that many doubles.
            foreach (var _Element in _Value.Numbers)
            {
               writer.Write(_Element);
            }
         }
      }
   }

   /// <summary>
   /// Reads each value by testing the flag byte in the same order the writer used. If a key appears
   /// twice, the later entry replaces the earlier one.
   /// </summary>
   private static Dictionary<string, DiDSJSONEditorValue> ReadEditorAttributes(BinaryReader reader, string formatVersion)
   {
      var _Attributes = new Dictionary<string, DiDSJSONEditorValue>();
      if (!CarriesEditorAttributes(formatVersion))
      {
         return _Attributes;
      }
      var _Count = reader.ReadInt32();
      for (var _Index = 0; _Index < _Count; _Index++)
      {
         var _Name = reader.ReadString();
         // Any flag bits not defined in EditorValueShapes are ignored, because only the four known
         // flags are tested.
         var _Shapes = (EditorValueShapes)reader.ReadByte();
         var _Value = new DiDSJSONEditorValue();
         if (_Shapes.HasFlag(EditorValueShapes.Number))
         {
            _Value.Number = reader.ReadDouble();
         }
         if (_Shapes.HasFlag(EditorValueShapes.Boolean))
         {
            _Value.Boolean = reader.ReadBoolean();
         }
         if (_Shapes.HasFlag(EditorValueShapes.Text))
         {
            _Value.Text = reader.ReadString();
         }
         if (_Shapes.HasFlag(EditorValueShapes.Numbers))
         {
            var _Length = reader.ReadInt32();
            var _Numbers = new double[_Length];
            for (var _Element = 0; _Element < _Length; _Element++)
            {
               _Numbers[_Element] = reader.ReadDouble();
            }
            _Value.Numbers = _Numbers;
         }
         _Attributes[_Name] = _Value;
      }
      return _Attributes;
   }

   /// <summary>
   /// Which shapes a persisted editor attribute value carries, written as one flag byte.
   /// </summary>
   [Flags]
   private enum EditorValueShapes : byte
   {
      None = 0,
      /// <summary>
      /// Each shape is a distinct power of two, so any combination fits in the single byte written
      /// per attribute.
      /// </summary>
      Number = 1,
      Boolean = 2,
      Text = 4,
      Numbers = 8,
   }

   #endregion

   #region Version Checking Helper

   // Generation membership checks rely on AllHistoryVersions being in format order: an id is "at least"
   // another when its index is not before that version's.
   static bool IsAtLeast(string formatVersion, string introducedIn)
   {
      // The answer depends on each version's position in AllHistoryVersions. For example, v1.2
      // sits at index 9 and v0.9 at index 6, so v1.2 counts as at least v0.9. A version missing
      // from the list has index -1 and always yields false.
      var _Index = Array.IndexOf(AllHistoryVersions, formatVersion);
      var _FirstVersion = Array.IndexOf(AllHistoryVersions, introducedIn);
      return _Index >= 0 && _FirstVersion >= 0 && _Index >= _FirstVersion;
   }

   #endregion
}
