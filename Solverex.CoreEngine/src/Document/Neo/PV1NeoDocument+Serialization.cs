using Solverex.Abstraction;
using Solverex.Compression;
using Solverex.Core.InMemoryAssets;
using Solverex.CoreEngine.Document;
using Solverex.CoreEngine.Helpers;
using Solverex.CoreEngine.Runtime;
using DiOS.Contracts.DiDS.Structures;
using Solverex.Interface.Serialization;
using Solverex.Serialization;
using static Solverex.CoreEngine.Contracts.SystemNodeNames;
using System.Xml.Serialization;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
#pragma warning disable DIANA0037

namespace Solverex.CoreEngine.Document.Neo;

/// <summary>
/// Serialization format based on the original PV1 code.
/// </summary>
public sealed partial class PV1NeoDocument
{
   /// <summary>
   /// Hierarchy &amp; Scope
   /// * The hierarchy is as CG Data (Document) -&gt; Graph -&gt; Nodes -&gt; Connections
   /// * The scope is global on a document level for the "Nodes" and "Connections" serializer/deserializer.
   /// </summary>
   #region Private Header Values

   /// <summary>
   /// Legacy architecture document file type - a single graph.
   /// </summary>
   public const string LegacyFileVersion1VersionString = "1.0";
   /// <summary>
   /// Legacy architecture document file type - multiple graphs.
   /// </summary>
   public const string LegacyFileVersion2VersionString = "PV1Neo 1.1";

   /// <summary>
   /// Solverex DOM (Binary) v0.5.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV0_5VersionString = "Solverex DOM (Binary) v0.5";

   /// <summary>
   /// Solverex Neo DOM (Binary) v0.6.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV0_6VersionString = "Solverex Neo DOM (Binary) v0.6";

   /// <summary>
   /// Solverex Neo DOM (Binary) v0.7 - node prototypes, node-owned custom data and package records.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV0_7VersionString = "Solverex Neo DOM (Binary) v0.7";

   /// <summary>
   /// Solverex Neo DOM (Binary) v0.8 - packages carry their resolved version and content hash.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV0_8VersionString = "Solverex Neo DOM (Binary) v0.8";

   /// <summary>
   /// Solverex Neo DOM (Binary) v0.9 - stable node and graph ids, named editor attributes, node archetypes and typed node members.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV0_9VersionString = "Solverex Neo DOM (Binary) v0.9";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.0 - the document's type kind.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_0VersionString = "Solverex Neo DOM (Binary) v1.0";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.1 - array-pin literals.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_1VersionString = "Solverex Neo DOM (Binary) v1.1";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.2 - archetype generic arguments.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_2VersionString = "Solverex Neo DOM (Binary) v1.2";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.3 - transition payloads per connection.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_3VersionString = "Solverex Neo DOM (Binary) v1.3";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.4 - graph containment.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_4VersionString = "Solverex Neo DOM (Binary) v1.4";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.5 - whether the document's display name was explicitly chosen.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_5VersionString = "Solverex Neo DOM (Binary) v1.5";

   /// <summary>
   /// Solverex Neo DOM (Binary) v1.6 - an archetype's declaring document.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_6VersionString = "Solverex Neo DOM (Binary) v1.6";
   /// <summary>
   /// Solverex Neo DOM (Binary) v1.7 - generic type parameters and the document's type name.
   /// </summary>
   public const string SolverexNeoDOMBinaryFileFormatV1_7VersionString = "Solverex Neo DOM (Binary) v1.7";
   /// <summary>
   /// The member type written for a member that declares none.
   /// </summary>
   public const string UnspecifiedMemberType = "N/A";
   /// <summary>
   /// The file format version this build reads up to and writes by default.
   /// </summary>
   public const string CurrentNeoDOMFileFormatVersionID = SolverexNeoDOMBinaryFileFormatV1_7VersionString;

   /// <summary>
   /// Every file-format version this build knows how to read, in format order; new generations are appended.
   /// </summary>
   public static readonly string[] AllHistoryVersions =
      new[]
      {
         LegacyFileVersion1VersionString,
         LegacyFileVersion2VersionString,
         SolverexNeoDOMBinaryFileFormatV0_5VersionString,
         SolverexNeoDOMBinaryFileFormatV0_6VersionString,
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

   /// <summary>
   /// Textual renames applied to graph metadata when a document is loaded for upgrade, turning field
   /// names and values of unreleased shapes into their current spelling.
   /// </summary>
   public static readonly IReadOnlyList<(string From, string To)> UnreleasedUpgradeRenames =
   [
      ("ProceduralContextType:", "ProceduralBaseType:"),
      ("GraphMode: Struct", "GraphMode: Type"),
   ];
   /// <summary>
   /// A lenient YAML reader that ignores properties it doesn't know.
   /// </summary>
   public static readonly IDeserializer TolerantYAMLDeserializer =
      new DeserializerBuilder()
         .IgnoreUnmatchedProperties()
         .WithNamingConvention(PascalCaseNamingConvention.Instance)
         .Build();
   public static readonly ISerializer DefaultingYAMLSerializer =
      new SerializerBuilder()
         .WithNamingConvention(PascalCaseNamingConvention.Instance)
         .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitDefaults)
         .Build();
   public static readonly IDeserializer StrictYAMLDeserializer =
      new DeserializerBuilder()
         .WithNamingConvention(PascalCaseNamingConvention.Instance)
         .Build();
   #endregion

   static void WriteRecord(BinaryWriter writer, PackageRecord record, string fileVersion)
   {
      writer.Write((byte)record.Type);
      writer.Write(record.Name);
      WriteNullableString(writer, record.RequestedVersion);
      if (UsesFreeTextPackageSource(fileVersion))
      {
         writer.Write(DescribeLegacyPackageSource(record.Source));
      }
      else
      {
         writer.Write((byte)record.Source);
      }
      WriteNullableString(writer, record.HintPath);
      if (CarriesResolvedPackageIdentity(fileVersion))
      {
         WriteNullableString(writer, record.ResolvedVersion);
         WriteNullableString(writer, record.ContentHash);
      }
   }

   static void WriteNullableString(BinaryWriter writer, string? value)
   {
      var _Bytes = SerializationHelper.SerializeNullableString(value);
      writer.Write(_Bytes.Length);
      writer.Write(_Bytes);
   }

   static string? ReadNullableString(BinaryReader reader)
   {
      var _Length = reader.ReadInt32();
      return SerializationHelper.GetNullableString(reader.ReadBytes(_Length));
   }

   /// <summary>
   /// v0.7 labels a package's provenance with free text; an unrecognized label falls back to
   /// <see cref="PackageSourceKind.Unspecified"/>.
   /// </summary>
   private static PackageSourceKind MapLegacyPackageSource(string source)
   {
      return source switch
      {
         "Distribution DLL" => PackageSourceKind.DistributionAssembly,
         "NuGet" => PackageSourceKind.NuGetOrg,
         _ => PackageSourceKind.Unspecified,
      };
   }

   private static string DescribeLegacyPackageSource(PackageSourceKind source)
   {
      return source switch
      {
         PackageSourceKind.DistributionAssembly => "Distribution DLL",
         PackageSourceKind.NuGetOrg or PackageSourceKind.PrivateFeed => "NuGet",
         _ => source.ToString(),
      };
   }

   /// <summary>
   /// Deserializes nodes and connections.
   /// Nodes and connections when serialized will refer to each other and indicate where the data can be found.
   /// </summary>
   public static void ReadGraphNodesAndConnections(string formatVersion, BinaryReader reader, out NodeData[] nodes, out ConnectionData[] connections, IdentityAssignment? identity = null)
   {
      // See the matching writer-side checks - unknown versions have no positional contract, so they must fail explicitly.
      if (!AllHistoryVersions.Contains(formatVersion))
      {
         throw new InvalidOperationException(
            $"Unknown format version '{formatVersion}': this build reads up to '{CurrentNeoDOMFileFormatVersionID}', " +
            "so this content was most likely written by a newer Solverex.");
      }
      var nodeCount = reader.ReadInt32();
      nodes = new NodeData[nodeCount];
      for (int i = 0; i < nodeCount; i++)
      {
         // Formats before v0.9 carry no node id, so one is assigned here.
         var nodeId = CarriesNodeAndGraphIdentity(formatVersion) ? reader.ReadInt32() : (identity?.TakeNodeId() ?? (i + 1));
         var archetypeId = CarriesNodeArchetypes(formatVersion) ? reader.ReadInt32() : 0;
         var prototype = "Unassigned"; // Default of earlier versions.
         if (CarriesNodePrototype(formatVersion))
         {
            prototype = reader.ReadString();
         }
         var parcelNExTNodeImplementationType = reader.ReadString();
         var nodeMembersLength = reader.ReadInt32();
         nodes[i] = new NodeData
         {
            Id = nodeId,
            ArchetypeId = archetypeId,
            Prototype = prototype,
            ParcelNExTNodeImplementationType = parcelNExTNodeImplementationType,
            NodeMembers = new (string, string, byte[])[nodeMembersLength],
            CustomData = new Dictionary<string, ISolverexSerializable>()
         };
         for (var j = 0; j < nodeMembersLength; j++)
         {
            var memberName = reader.ReadString();
            var memberType = CarriesTypedNodeMembers(formatVersion) ? reader.ReadString() : UnspecifiedMemberType;
            var memberDataLength = reader.ReadInt32();
            var memberData = reader.ReadBytes(memberDataLength);
            nodes[i].NodeMembers[j] = (memberName, memberType, memberData);
         }
         // Named attribute collections:
         foreach (var attribute in ReadEditorAttributes(reader, formatVersion))
         {
            nodes[i].EditorAttributes[attribute.Key] = attribute.Value;
         }
         // Read the node-owned custom data:
         if (CarriesNodeCustomData(formatVersion))
         {
            var customDataCount = reader.ReadInt32();
            for (int m = 0; m < customDataCount; m++)
            {
               var key = reader.ReadString();
               var typeIdentifier = reader.ReadString();
               var serializedDataLength = reader.ReadInt32();
               var serializedData = reader.ReadBytes(serializedDataLength);

               // Custom data whose type this build doesn't know, or whose type is not an ISolverexSerializable, is skipped.
               var customDataType = TypeSerializationHelperStatic.GetTypeFromIdentifier(typeIdentifier);
               if (customDataType is not null && typeof(ISolverexSerializable).IsAssignableFrom(customDataType))
               {
                  var customValue = (ISolverexSerializable)SolverexSerializer.DeserializeGeneric(customDataType, serializedData);
                  nodes[i].CustomData[key] = customValue;
               }
            }
         }
      }

      // Connections
      var connectionCount = reader.ReadInt32();
      connections = new ConnectionData[connectionCount];
      // Identity-era connections reference stable node ids; older formats store array positions,
      // which are translated to the ids of the nodes just read.
      var readNodes = nodes;
      int Identify(int address)
      {
         return CarriesNodeAndGraphIdentity(formatVersion) ? address : (address >= 0 && address < readNodes.Length ? readNodes[address].Id : 0);
      }

      for (int i = 0; i < connectionCount; i++)
      {
         var sourceNodeID = reader.ReadInt32();
         var sourcePin = reader.ReadInt32();
         var destinationNodeID = reader.ReadInt32();
         var destinationPin = reader.ReadInt32();
         TransitionPayload? transitionPayload = null;
         if (CarriesConnectionPayloads(formatVersion) && reader.ReadBoolean())
         {
            transitionPayload = new TransitionPayload(ReadNullableString(reader), reader.ReadInt32(), reader.ReadInt32());
         }
         connections[i] = new ConnectionData
         {
            SourceNodeId = Identify(sourceNodeID),
            SourcePin = sourcePin,
            DestinationNodeId = Identify(destinationNodeID),
            DestinationPin = destinationPin,
            TransitionPayload = transitionPayload
         };
      }
   }

   /// <summary>
   /// Serializes nodes and connections to a byte array.
   /// </summary>
   public static byte[] WriteGraphNodesAndConnectionsToBytes(string fileFormatVersion, NodeData[] nodes, ConnectionData[] connections)
   {
      using (MemoryStream stream = new MemoryStream())
      using (BinaryWriter writer = new BinaryWriter(stream))
      {
         WriteGraphNodesAndConnections(fileFormatVersion, writer, nodes, connections);
         writer.Flush();
         return stream.ToArray();
      }
   }

   /// <summary>
   /// Deserializes nodes and connections from a byte array.
   /// </summary>
   public static void ReadGraphNodesAndConnectionsFromBytes(string formatVersion, byte[] bytes,
                                                    out NodeData[] nodes, out ConnectionData[] connections, IdentityAssignment? identity = null)
   {
      using (MemoryStream stream = new MemoryStream(bytes))
      using (BinaryReader reader = new BinaryReader(stream))
      {
         ReadGraphNodesAndConnections(formatVersion, reader, out nodes, out connections, identity);
      }
   }
}
