namespace Solverex.Abstraction;

/// <summary>Carried by a state machine transition: the target transition name, the id of
/// the node feeding its condition, and its priority.</summary>
public sealed record TransitionPayload(string TransitionName, int ConditionGraphId, int Priority);
