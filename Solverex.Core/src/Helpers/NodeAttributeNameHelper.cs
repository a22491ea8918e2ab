namespace Solverex.Core.Helpers;

/// <summary>
/// Naming rules of node attributes: an attribute whose name starts with '>' is an output, any
/// other named attribute is an input. A value that refers to another node's attribute reads
/// "node.attribute" (a node name or a numeric id), optionally prefixed with '@'.
/// </summary>
public static class NodeAttributeNameHelper
{
    public static bool IsOutputAttribute(string name)
        => !string.IsNullOrEmpty(name) && name[0] == '>';

    public static bool IsInputAttribute(string name)
        => !string.IsNullOrEmpty(name) && !IsOutputAttribute(name);

    /// <summary>
    /// Both the node part and the attribute part must be non-empty.
    /// </summary>
    public static bool IsAttributeValueNodeReference(string value)
    {
        if (value == null)
            return false;
        var parts = value.TrimStart('@').Split('.');
        return parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0;
    }
}
