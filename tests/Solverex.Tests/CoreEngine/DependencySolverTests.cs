/*
 * Tests that the dependency solver puts every node after the nodes it reads from. It checks this
 * both as layers built over the whole document and as a queue reached from one starting node. It
 * also checks that two nodes feeding each other are each queued once. A node refers to another
 * through an attribute value of the form "@Name.Out". Each solver is built from a lookup of the
 * document's nodes before Initialize is called.
 */
using Solverex.CoreEngine.DependencySolver;
using Solverex.CoreEngine.Document.AbstractStandard;
using Solverex.CoreEngine.Document.Extensions;

namespace Solverex.Tests.CoreEngine;

public class DependencySolverTests
{
    [Fact]
    public void InputsAreOrderedAheadOfTheirConsumers()
    {
        var document = new SolverexAbstractStandardDocument();
        var graph = document.AddGraph("Main");
        SolverexAbstractStandardNode Add(string name, Dictionary<string, string> attributes)
        {
            var node = new SolverexAbstractStandardNode(name, "Math.Add", attributes) { Tags = [] };
            document.AddNode(graph, node);
            return node;
        }
        // Nodes are added consumer first (C, B, then A), so the expected order A, B, C can come
        // only from the "@A.Out" and "@B.Out" references.
        var c = Add("C", new() { ["InA"] = "@A.Out", ["InB"] = "@B.Out" });
        var b = Add("B", new() { ["InA"] = "@A.Out" });
        var a = Add("A", new() { ["Value"] = "1" });

        var layers = new ExecutionLayer(document.Nodes.ToLookup());
        layers.Initialize(document.Nodes);
        Assert.Equal([[a], [b], [c]], layers.Layers);

        var queue = new ExecutionQueue(document.Nodes.ToLookup());
        queue.Initialize([c]);
        Assert.Equal([a, b, c], queue.Nodes());
        // C was added first, so B, added second, sits at index 1 of the id map.
        Assert.Same(b, document.NodeGUIDs.Reverse[1]);
    }

    [Fact]
    public void NodesFeedingEachOtherAreQueuedOnce()
    {
        var document = new SolverexAbstractStandardDocument();
        var graph = document.AddGraph("Main");
        var x = new SolverexAbstractStandardNode("X", "Math.Add", new() { ["In"] = "@Y.Out" }) { Tags = [] };
        var y = new SolverexAbstractStandardNode("Y", "Math.Add", new() { ["In"] = "@X.Out" }) { Tags = [] };
        document.AddNode(graph, x);
        document.AddNode(graph, y);

        var queue = new ExecutionQueue(document.Nodes.ToLookup());
        queue.Initialize([x]);

        // Starting from X, the queue holds Y then X, each once, even though each refers to the
        // other.
        Assert.Equal([y, x], queue.Nodes());
    }
}
