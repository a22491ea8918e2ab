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
}
