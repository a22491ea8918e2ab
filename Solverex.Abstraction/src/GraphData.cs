/*
 * Type and graph kind enumerations; GraphKindFacts classifies GraphKind values for entry lookup
 * and dataflow or procedural dispatch.
 */
namespace Solverex.Abstraction;

public enum GraphTypeKind
{
    Class,
    Struct,
    Record,
    Procedure
}

public enum GraphKind
{
    Flows,
    Events,
    Module,
    Constructs,
    Function,
    Routine,
    StateMachine,
    StateMachineState,
    System,
    Type,
    Struct,
    Procedure
}
