/*
 * Tests the Ruth node format. Two abstract nodes, one of them with a decorator, are serialized to
 * text, read back, and have their targets resolved against a list of search types. A target is
 * written as "Type.Member", and a member named like its type resolves to that type's constructor.
 */
using Solverex.CoreEngine.YAMLDSL;

namespace Solverex.Tests.CoreEngine;

public class RuthTests
{
    public sealed class Greeter
    {
        public Greeter(string name) { }
        /// <summary>
        /// Repeat only returns count; the test resolves methods by name and never calls them.
        /// </summary>
        public static int Repeat(string text, int count) => count;
    }

    [Fact]
    public void NodesRoundTripAndResolveTheirTargets()
    {
        var nodes = new[]
        {
            new Ruth.AbstractNode
            {
                Name = "Hello", Target = "Greeter.Repeat",
                Attributes = new() { ["text"] = "hi", ["count"] = "3" },
                Decorators = [new Ruth.AbstractDecorator { Type = "Greeter", Attributes = new() { ["name"] = "x" } }],
            },
            new Ruth.AbstractNode { Name = "Make", Target = "Greeter.Greeter", Attributes = new() { ["name"] = "x" } },
        };

        string text = Ruth.Serialize(nodes);
        // The serialized text ends lines with bare "\n", with no carriage returns.
        Assert.DoesNotContain("\r", text);
        var read = Ruth.Deserialize(text);

        Assert.Equal(["Hello", "Make"], read.Select(n => n.Name));
        Assert.Equal("3", read[0].Attributes["count"]);
        // The second node was written without decorators and reads back with an empty list, not
        // null.
        Assert.Empty(read[1].Decorators);
        Type[] search = [typeof(Greeter)];
        Assert.Equal(nameof(Greeter.Repeat), read[0].FindCallable(search).Method.Name);
        Assert.True(read[1].FindCallable(search).Method.IsConstructor);
        Assert.Equal(typeof(Greeter), read[0].Decorators.Single().FindType(search));
    }
}
