/*
 * Builds DiDS documents stamped with a resolved format version, and assigns permanent ids to
 * graphs and nodes that lack one. CreateDocument resolves the version through
 * DiDSVersioningService.Describe. EnsureIdentity mutates the document in place, treating id 0 as
 * unassigned, and repoints connection endpoints that referred to newly numbered nodes by array
 * position.
 */
using DiOS.Contracts.DiDS.Abstraction;

namespace DiOS.Contracts.DiDS.Serialization;

public static class DiDSJSONDocumentHelpers
{
  public static DiDSJSONDocument CreateDocument(
    string editorName,
    string editorVersion,
    DiDSJSONGraphData[] graphs,
    GUI.DiDSJSONGraphEditorProperties editorProperties = null,
    DiDSJSONDocumentData document = null,
    DiOS.Contracts.DiDS.DiDSJSONPackageReference[] packages = null,
    string fileFormatVersion = null)
  {
    // Null or empty gives the current version; an unrecognised string throws ArgumentException
    // before anything is built.
    var version = DiOS.Contracts.DiDS.DiDSVersioningService.Describe(fileFormatVersion);
    var fileVersion = version.VersionCode;

    // Null document information and null packages are replaced by empty values; graphs are stored
    // as passed.
    return new DiDSJSONDocument
    {
      FileVersion = fileVersion,
      FileVersionName = version.VersionName,
      EditorName = editorName,
      EditorVersion = editorVersion,
      EditorProperties = editorProperties,
      DocumentInformation = document ?? new DiDSJSONDocumentData(),
      Graphs = graphs,
      Packages = packages ?? System.Array.Empty<DiOS.Contracts.DiDS.DiDSJSONPackageReference>(),
    };
  }

  /// <summary>
  /// 为文档里所有尚无标识的图与节点补发永久标识。
  /// 已有标识的记录原样保留，计数器越过已有标识，已用过的标识永不复用；
  /// 幂等：重复调用无副作用。计数器记在文档元数据里。
  /// </summary>
  public static void EnsureIdentity(this DiDSJSONDocument document)
  {
    // 计数器是「下一个可用标识」的下限；缺省时从 1 起。
    int nextNodeId = document.DocumentInformation.NextNodeId > 0 ? document.DocumentInformation.NextNodeId : 1;
    int nextGraphId = document.DocumentInformation.NextGraphId > 0 ? document.DocumentInformation.NextGraphId : 1;

    // Push both counters past every id already present before any new id is handed out.
    foreach (var existing in document.Graphs)
    {
      if (existing.Id >= nextGraphId)
        nextGraphId = existing.Id + 1;
      foreach (var existingNode in existing.Nodes ?? System.Array.Empty<DiDSJSONNodeData>())
        if (existingNode.Id >= nextNodeId)
          nextNodeId = existingNode.Id + 1;
    }

    // This second pass hands out the ids; document.Graphs must be non-null, as both passes iterate
    // it directly.
    foreach (var graph in document.Graphs)
    {
      if (graph.Id == 0)
        graph.Id = nextGraphId++;
      else if (graph.Id >= nextGraphId)
        nextGraphId = graph.Id + 1;

      // Null Nodes counts as empty, so a graph without nodes still gets its own id.
      var nodes = graph.Nodes ?? System.Array.Empty<DiDSJSONNodeData>();
      // 留下「旧序号 → 新标识」映射，补发后把按序号引用它的连接改指过去。
      var assigned = new System.Collections.Generic.Dictionary<int, int>();
      for (int i = 0; i < nodes.Length; i++)
      {
        var node = nodes[i];
        // 已有标识优先，下一个标识同步抬升：只抬升、绝不复用。
        if (node.Id == 0)
        {
          node.Id = nextNodeId++;
          // Keyed by position because every unassigned node shares id 0.
          assigned[i] = node.Id;
        }
        else if (node.Id >= nextNodeId)
        {
          // Worked example: counter 1, node ids [0, 5, 0]. The result is [6, 5, 7], the counter
          // ends at 8, and the map is {0→6, 2→7}.
          nextNodeId = node.Id + 1;
        }
      }

      foreach (var connection in graph.Connections ?? System.Array.Empty<DiDSJSONConnectionData>())
      {
        // Only endpoints equal to a position in the map change: with map {0→6, 2→7}, a connection
        // 0→2 becomes 6→7, and one naming 1 stays as is.
        if (assigned.TryGetValue(connection.SourceNodeId, out var rebased))
          connection.SourceNodeId = rebased;
        if (assigned.TryGetValue(connection.DestinationNodeId, out var rebased2))
          connection.DestinationNodeId = rebased2;
      }
    }

    // Writing the counters back makes a second call a no-op, since no id is 0 and nothing is
    // assigned or rewritten.
    document.DocumentInformation.NextNodeId = nextNodeId;
    document.DocumentInformation.NextGraphId = nextGraphId;
  }
}
