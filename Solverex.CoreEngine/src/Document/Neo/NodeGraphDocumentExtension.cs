/*
 * Resolves a textual node-attribute reference against a document, returning the node it names and
 * the attribute name. The node is found either by its numeric id or by its name.
 */
using System;
using System.Linq;
using Solverex.Core.Helpers;
using Solverex.CoreEngine.Document.AbstractStandard;

namespace Solverex.CoreEngine.Document.Neo;

public static class NodeGraphDocumentExtension
{

    // Note; The reference is in the format of <guid>.<attribute_name> or <node_name>.<attribute_name>, optionally prefixed with @
    public static (SolverexAbstractStandardNode Node, string Attribute) DereferenceNodeAttribute(this SolverexAbstractStandardDocument document, string reference)
    {
        if (!NodeAttributeNameHelper.IsAttributeValueNodeReference(reference))
        {
            throw new ArgumentException("Invalid reference syntax: " + reference);
        }

        // All leading @ characters are trimmed, and only the first two dot-separated parts are
        // used. For example, "@12.width" gives the node text "12" and the attribute "width".
        string[] parts = reference.TrimStart('@').Split('.');
        string nodeNameOrGuidStr = parts[0];
        string attributeName = parts[1];
        // Text that parses as a 64-bit integer is always treated as an id and looked up in the
        // reverse id map. Any other text must match exactly one node name, because Single throws
        // when none or several match.
        if (Int64.TryParse(nodeNameOrGuidStr, out var nodeGuid))
        {
            // GUID
            return (document.NodeGUIDs.Reverse[nodeGuid], attributeName);
        }
        else
        {
            // Node name
            return (document.Nodes.Single(n => n.Name == nodeNameOrGuidStr), attributeName);
        }
    }

}
