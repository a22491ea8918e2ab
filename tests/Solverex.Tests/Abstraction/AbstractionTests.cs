/*
 * Checks the predicates that sort GraphKind values into entries, dataflow, procedural and
 * type-definition groups. The first test spot-checks single kinds against each predicate. The
 * second walks the whole enum and asserts two exclusions hold for every kind.
 */
using Solverex.Abstraction;

namespace Solverex.Tests.Abstraction;

public class AbstractionTests
{
    [Fact]
    public void GraphKindFactsSeparateEntriesDataflowAndProceduralKinds()
    {
        Assert.True(GraphKindFacts.CanBeEntry(GraphKind.Flows));
        Assert.False(GraphKindFacts.CanBeEntry(GraphKind.Type));
        Assert.True(GraphKindFacts.IsDataflowContext(GraphKind.System));
        Assert.False(GraphKindFacts.IsDataflowContext(GraphKind.Events));
        Assert.True(GraphKindFacts.SupportsBreakpoints(GraphKind.StateMachineState));
        Assert.False(GraphKindFacts.SupportsBreakpoints(GraphKind.Flows));
    }

    [Fact]
    public void NoGraphKindIsBothDataflowAndProceduralAndTypeDefinitionsAreNeverEntries()
    {
        // Enum.GetValues returns every declared member, so a kind added later is checked without
        // editing the test. The kind's name becomes the failure message, which shows which member
        // broke the rule.
        foreach (var kind in Enum.GetValues<GraphKind>())
        {
            Assert.False(GraphKindFacts.IsDataflowContext(kind) && GraphKindFacts.IsProceduralContext(kind), kind.ToString());
            Assert.False(GraphKindFacts.IsTypeDefinition(kind) && GraphKindFacts.CanBeEntry(kind), kind.ToString());
        }
    }
}
