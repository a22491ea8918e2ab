/*
 * A node holding a name, a target and string attributes. An attribute value that starts with '@'
 * references another node, and the text after the '@' up to the first '.' is that node's name.
 * NodeAttributeNameHelper tells input names from output names, while the reference helpers look
 * only at values. GetInputNodes resolves the names through a lookup keyed by Name.
 */
using Solverex.Core.Helpers;

namespace Solverex.CoreEngine.Document.AbstractStandard;

[Obsolete]
public sealed class SolverexAbstractStandardNode
{
    public abstract class SolverexAbstractStandardNodeDecorator
    {
        public Dictionary<string, string> Properties { get; set; }
    }

    public SolverexAbstractStandardNode[] SubgraphNodes { get; set; } = Array.Empty<SolverexAbstractStandardNode>();
    public List<SolverexStandardNodeConnection> OutboundConnections { get; set; } = [];

    public class SolverexStandardNodeConnection
    {
        public SolverexAbstractStandardNode FromNode { get; set; }
        public string FromAttribute { get; set; }
        public SolverexAbstractStandardNode ToNode { get; set; }
        public string ToAttribute { get; set; }
    }

    public SolverexAbstractStandardNode(string name, string target, Dictionary<string, string> attributeValues = null)
    {
        Name = name;
        Target = target;
        Attributes = attributeValues ?? new Dictionary<string, string>();
    }

    public SolverexAbstractStandardNode(string target, Dictionary<string, string> attributeValues = null)
    {
        // Example: target "lib:Add" gives the name "Add"; a target without ':' becomes its own
        // name.
        Name = target.Split(':').Last();
        Target = target;
        Attributes = attributeValues ?? new Dictionary<string, string>();
    }

    public string Name { get; set; }

    public string Target { get; set; }

    public Dictionary<string, string> Attributes { get; set; }

    public List<string> Tags { get; set; }

    public string[] GetInputNames()
    {
        return Attributes.Select(a => a.Key)
            .Where(p => NodeAttributeNameHelper.IsInputAttribute(p))
            .ToArray();
    }

    public string[] GetOutputNames()
    {
        return Attributes.Select(a => a.Key)
            .Where(p => NodeAttributeNameHelper.IsOutputAttribute(p))
            .ToArray();
    }

    public (string Name, string Value)[] GetInputAttributes()
    {
        return Attributes.Select(a => (Name: a.Key, Value: a.Value))
            .Where(p => NodeAttributeNameHelper.IsInputAttribute(p.Name))
            .ToArray();
    }

    public (string Name, string Value)[] GetOutputAttributes()
    {
        return Attributes.Select(a => (Name: a.Key, Value: a.Value))
            .Where(p => NodeAttributeNameHelper.IsOutputAttribute(p.Name))
            .ToArray();
    }

    public long NodeID { get; set; }

    public bool HasInputs() => Attributes.Values.Any(k => k.StartsWith('@'));

    public IEnumerable<string> GetInputNodeNames()
    {
        return Attributes.Values.Where(k => k.StartsWith('@'))
            .Select(k => k.TrimStart('@'))
            .Select(k => k.Split('.').First());
    }

    public IEnumerable<SolverexAbstractStandardNode> GetInputNodes(Dictionary<string, SolverexAbstractStandardNode> nameLookUp)
    {
        // Evaluated lazily, so KeyNotFoundException is thrown only when enumeration reaches a name
        // missing from the lookup.
        return GetInputNodeNames().Select(n => nameLookUp[n]);
    }

    public bool IsProcessorNode()
    {
        // Any node not tagged "Annotation" counts as a processor.
        return !Tags.Contains("Annotation");
    }

    public override string ToString()
        => $"{Name}:{Target}";
}
