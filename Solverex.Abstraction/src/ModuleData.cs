/*
 * Enumerations describing module documents: their type kind, member access, data and behaviour
 * member types, and programming paradigm.
 */
namespace Solverex.Abstraction;

public enum DocumentTypeKind
{
    Class,
    Static,
    Record,
    Procedure
}

public enum ModuleMemberAccessModifier
{
    Public
}

public enum ModuleDataMemberType
{
    Property
}

public enum ModuleBehaviorMemberType
{
    FunctionGraph,
    Submodule
}

public enum ProgrammingParadigm
{
    Declartive,
    Dataflow,
    Procedural,
    Logical,
    Functional
}
