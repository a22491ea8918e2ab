namespace Solverex.Abstraction;

/// <summary>Predicates over GraphKind used by tooling and the runtime: entry lookup,
/// procedural behaviour, evaluation dispatch, and code generation.</summary>
public static class GraphKindFacts
{
    /// <summary>Constructs graphs are library packages of related constructs.</summary>
    public static bool IsConstructsGraph(GraphKind kind) => kind is GraphKind.Constructs;

    /// <summary>Type declarations carry metadata only and must not be treated as runtime entries.</summary>
    public static bool IsTypeDefinition(GraphKind kind)
        => kind is GraphKind.Module or GraphKind.Type;

    /// <summary>True for graphs whose AST is declarative — Constructs (const declarations) and
    /// StateMachine (states + transitions).</summary>
    public static bool IsDeclarativeDiagram(GraphKind kind)
        => kind is GraphKind.Constructs or GraphKind.StateMachine;

    /// <summary>True for graph kinds that the entry-point lookup will pick up.
    /// Module, StateMachineState, System, and Type are skipped.</summary>
    public static bool CanBeEntry(GraphKind kind)
        => kind is not (GraphKind.Module or GraphKind.StateMachineState
                        or GraphKind.System or GraphKind.Type);

    /// <summary>Dataflow path: Flows plus Function and System.
    /// Events, StateMachine, Routine, and StateMachineState are not included.</summary>
    public static bool IsDataflowContext(GraphKind kind)
        => kind is GraphKind.Flows or GraphKind.Function or GraphKind.System;

    /// <summary>Whether the graph runs an authored active set. Currently only Flows does.</summary>
    public static bool RunsAuthoredActiveSet(GraphKind kind) => kind is GraphKind.Flows;

    /// <summary>Whether value producers in this graph's context honour a per-payload cache.
    /// True exactly for the dataflow contexts.</summary>
    public static bool HonorsPayloadCache(GraphKind kind) => IsDataflowContext(kind);

    /// <summary>Procedural path: Events, Routine, and StateMachineState.</summary>
    public static bool IsProceduralContext(GraphKind kind)
        => kind is GraphKind.Events or GraphKind.Routine or GraphKind.StateMachineState;

    /// <summary>Whether the editor should offer a breakpoint per node. Only the procedural
    /// path supports breakpoints.</summary>
    public static bool SupportsBreakpoints(GraphKind kind) => IsProceduralContext(kind);

    /// <summary>Whether the graph kind uses the procedural base type.</summary>
    public static bool UsesProceduralBaseType(GraphKind kind)
        => kind is GraphKind.Events or GraphKind.StateMachineState;
}
