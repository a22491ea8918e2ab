/*
 * A record pairing a macro's node data with its connection data.
 */
using Solverex.CoreEngine.Document.Neo;

using static Solverex.CoreEngine.Document.Neo.PV1NeoDocument;

namespace Solverex.CoreEngine.Document.Macros;

public record MacroComponent(NodeData Nodes, ConnectionData Connections);
