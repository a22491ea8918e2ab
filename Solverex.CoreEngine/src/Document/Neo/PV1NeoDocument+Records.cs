using Solverex.Abstraction;
using Solverex.CoreEngine.Runtime;
using Solverex.Interface.Serialization;
using DiOS.Contracts.DiDS.Structures;
using System.Numerics;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Solverex.CoreEngine.Document.Neo;

public sealed partial class PV1NeoDocument
{
   #region Data Structures

   /// <summary>
   /// Information about the PV1Neo document format.
   /// </summary>
   public sealed class FormatMetadata // General file format related information.
   {
      private string _FileformatIdentifier = "Solverex Neo Document Serialization Format";
      private string _FileFormatFullVersionID = PV1NeoDocument.CurrentNeoDOMFileFormatVersionID;
      private string _FileFormatRemark = "A portable strongly-typed document graph serialization format.";
      private string _EditorName = "PV1 Neo";
      private string _EditorVersion = "0.75.5";
      private string _EditorDescription = "Solverex Engine (PV1 Neo)";
      private string _EditorProperties = string.Empty;

      public string FileFormatType => FileFormatFullVersionID.Substring(0, FileFormatFullVersionID.LastIndexOf(" "));
      public string FileFormatVersion => FileFormatFullVersionID.Substring(FileFormatFullVersionID.LastIndexOf(" ") + 1);
      public bool IsLatest => FileFormatFullVersionID == PV1NeoDocument.CurrentNeoDOMFileFormatVersionID;

      public string FileformatIdentifier
      {
         get => _FileformatIdentifier;
         set => _FileformatIdentifier = value;
      }
      public string FileFormatFullVersionID
      {
         get => _FileFormatFullVersionID;
         set => _FileFormatFullVersionID = value;
      }
      public string Remark
      {
         get => _FileFormatRemark;
         set => _FileFormatRemark = value;
      }
      public string EditorName
      {
         get => _EditorName;
         set => _EditorName = value;
      }
      public string EditorVersion
      {
         get => _EditorVersion;
         set => _EditorVersion = value;
      }
      public string EditorDescription
      {
         get => _EditorDescription;
         set => _EditorDescription = value;
      }
      public string EditorProperties
      {
         get => _EditorProperties;
         set => _EditorProperties = value;
      }
   }
   public sealed class DocumentMetadata
   {
      private string _Title = string.Empty;
      private string _Author = string.Empty;
      private string _Description = string.Empty;
      private DateTime _CreationTime;
      private DateTime _UpdateTime;
      private int _Revision = 0;

      /// <summary>
      /// Whether this document is a Procedure, a Type or an Archetype.
      /// </summary>
      public Solverex.Abstraction.DocumentTypeKind TypeKind { get; set; } = Solverex.Abstraction.DocumentTypeKind.Procedure;

      /// <summary>
      /// Whether the document's display name has been explicitly chosen.
      /// </summary>
      public bool TypeNameIsCustom { get; set; } = false;

      public string TypeName { get; set; } = string.Empty;
      public string Title { get => _Title; set => _Title = value; }
      public string Author { get => _Author; set => _Author = value; }
      public string Description { get => _Description; set => _Description = value; }
      public DateTime CreationTime { get => _CreationTime; set => _CreationTime = value; }
      public DateTime UpdateTime { get => _UpdateTime; set => _UpdateTime = value; }
      public int Revision { get => _Revision; set => _Revision = value; }
      public int NextNodeId { get; set; }
      public int NextGraphId { get; set; }
      /// <summary>
      /// Document-level editor attributes, the same named attribute dictionary every graph carries.
      /// </summary>
      public Dictionary<string, DiDSJSONEditorValue> EditorAttributes { get; set; } = new();
   }

   public sealed class PackageInformation
   {
      public List<PackageRecord> PackageRecords { get; set; } = new();
   }

   public class GraphEditorProperties
   {
      public bool ReactiveMode { get; set; }
      public bool ExclusiveMode { get; set; }

      [Obsolete("This is a bad idea. It can make canvas navigation undeterministic. We already have Entry module - so let's use that instead.")]
      private string CurrentTopLevelCanvasName { get; set; }

      public bool HideEditorSidePanels { get; set; }
      public EditorWindowWorkingArea? WorkingArea { get; set; }
      public bool IsReadOnly { get; set; }

      public bool HideNodeConnectors { get; set; }
      public bool HideEditorGraphMenu { get; set; }
      public bool HideNodeOutputs { get; set; }
      public bool HideGraphEditorNodeControlActionButtons { get; set; }

      // Default = Show (Checked/True)
      public bool ShowCanvasGrid { get; set; } = true;
      public bool ShowMiniMap { get; set; } = true;

   }

   public sealed class EditorWindowWorkingArea
   {
      public Vector2 WindowSize { get; set; }
      public double CanvasZoom { get; set; }
      public Vector2 CanvasCenter { get; set; }
   }

   public sealed class GraphBookmark
   {
      public string Name { get; set; }
      public bool Smart { get; set; }
      public Vector2 Center { get; set; }
      public double Zoom { get; set; }
   }

   /// <summary>
   /// Information about the graph (its metadata), persisted as YAML.
   /// </summary>
   public sealed class GraphMetadata
   {
      public int Id { get; set; }
      public string GraphName { get; set; } = string.Empty;
      public Solverex.Abstraction.GraphKind GraphMode { get; set; } = Abstraction.GraphKind.Procedure;

      /// <summary>
      /// Whether this graph defines a procedure or a type.
      /// </summary>
      public Solverex.Abstraction.GraphTypeKind TypeKind { get; set; } = Solverex.Abstraction.GraphTypeKind.Procedure;

      public bool IsDocumentModule { get; set; }
      public bool IsEntryGraph { get; set; }
      public PV1NeoDocument.GraphBookmark[] Bookmarks { get; set; } = [];
      /// <summary>
      /// The type this module wraps. Null for procedure graphs and anonymous modules.
      /// </summary>
      public string? ProceduralBaseType { get; set; }
      /// <summary>
      /// The graph that contains this graph; 0 = the document scope.
      /// </summary>
      public int ContainingGraphId { get; set; } = 0;

      /// <summary>
      /// The ordered generic type-parameter names a procedure graph declares.
      /// </summary>
      public string[]? GenericParameters { get; set; }
   }

   public class GraphData
   {
      public NodeData[]? Nodes { get; set; }
      public ConnectionData[]? Connections { get; set; }
      /// <summary>
      /// The per-graph metadata record: identity, kind, containment and module affiliation.
      /// </summary>
      public GraphMetadata GraphInformation { get; set; } = new GraphMetadata();
      /// <summary>
      /// The graph's editor attributes as a named dictionary.
      /// </summary>
      public Dictionary<string, DiDSJSONEditorValue> EditorAttributes { get; set; } = new();
   }

   public class NodeData
   {
      public const string DataMemberSuffix = ".DataMember";
      public const string BehaviorMemberSuffix = ".BehaviorMember";

      /// <summary>
      /// Document-unique and stable. Connection endpoints record this rather than an array position.
      /// </summary>
      public int Id { get; init; }

      /// <summary>
      /// Zero when the node refers to no persisted archetype.
      /// </summary>
      public int ArchetypeId { get; init; }

      public required string Prototype { get; init; }

      public required string ParcelNExTNodeImplementationType { get; init; }
      /// <remarks>
      /// Each member is its name, its declared type name and its serialized data.
      /// </remarks>
      public required (string, string, byte[])[] NodeMembers { get; init; }

      /// <summary>
      /// Node-owned custom payloads written by editors.
      /// </summary>
      public Dictionary<string, ISolverexSerializable> CustomData { get; init; }

      // Type-safe accessors for all the system node types Solverex knows
      public bool IsModuleDataMember => Solverex.CoreEngine.Contracts.SystemNodeNames.IsModuleDataMember(ParcelNExTNodeImplementationType);
      public bool IsModuleBehaviorMember => Solverex.CoreEngine.Contracts.SystemNodeNames.IsModuleBehaviorMember(ParcelNExTNodeImplementationType);
      public bool IsModuleMember => Solverex.CoreEngine.Contracts.SystemNodeNames.IsModuleMember(ParcelNExTNodeImplementationType);
      public bool IsFunctionInterfaceMember => Solverex.CoreEngine.Contracts.SystemNodeNames.IsFunctionInterfaceMember(ParcelNExTNodeImplementationType);
      public bool IsRoutineInterfaceMember => Solverex.CoreEngine.Contracts.SystemNodeNames.IsRoutineInterfaceMember(ParcelNExTNodeImplementationType);
      public bool IsModuleInterfaceMember => Solverex.CoreEngine.Contracts.SystemNodeNames.IsModuleInterfaceMember(ParcelNExTNodeImplementationType);

      /// <summary>
      /// The node's editor attributes as a named dictionary.
      /// </summary>
      public Dictionary<string, DiDSJSONEditorValue> EditorAttributes { get; init; } = new();
   }

   public class ConnectionData
   {
      /// <summary>
      /// The node's stable <see cref="NodeData.Id"/> in current formats; historical formats store array
      /// positions here and translate at their own boundary when needed.
      /// </summary>
      public required int SourceNodeId { get; init; }

      public required int SourcePin { get; init; }
      public required int DestinationNodeId { get; init; }
      public required int DestinationPin { get; init; }

      /// <summary>
      /// Transition data carried by this connection, if any.
      /// </summary>
      public Solverex.Abstraction.TransitionPayload? TransitionPayload { get; init; }
   }

   /// <summary>
   /// Hands out node and graph ids while a document is read, staying ahead of every id observed.
   /// </summary>
   public sealed class IdentityAssignment
   {
      public int NextNodeId { get; set; } = 1;
      public int NextGraphId { get; set; } = 1;

      public int TakeNodeId()
      {
         return NextNodeId++;
      }

      public int TakeGraphId()
      {
         return NextGraphId++;
      }

      public void Observe(int nodeId, int graphId)
      {
         if (nodeId >= NextNodeId)
         {
            NextNodeId = nodeId + 1;
         }
         if (graphId >= NextGraphId)
         {
            NextGraphId = graphId + 1;
         }
      }
   }
   #endregion
}
