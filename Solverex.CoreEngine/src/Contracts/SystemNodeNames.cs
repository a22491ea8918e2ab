using Solverex.CoreEngine.Document.Neo;

namespace Solverex.CoreEngine.Contracts;

/// <summary>
/// Tells the system node kinds apart by the suffix of a node's implementation type.
/// </summary>
public static class SystemNodeNames
{
    public const string FunctionInterfaceMemberSuffix = ".FunctionInterfaceMember";
    public const string RoutineInterfaceMemberSuffix = ".RoutineInterfaceMember";
    public const string ModuleInterfaceMemberSuffix = ".ModuleInterfaceMember";

    public static bool IsModuleDataMember(string implementationType)
        => implementationType.EndsWith(PV1NeoDocument.NodeData.DataMemberSuffix, StringComparison.Ordinal);

    public static bool IsModuleBehaviorMember(string implementationType)
        => implementationType.EndsWith(PV1NeoDocument.NodeData.BehaviorMemberSuffix, StringComparison.Ordinal);

    /// <summary>
    /// A module member is either a data member or a behavior member.
    /// </summary>
    public static bool IsModuleMember(string implementationType)
        => IsModuleDataMember(implementationType) || IsModuleBehaviorMember(implementationType);

    public static bool IsFunctionInterfaceMember(string implementationType)
        => implementationType.EndsWith(FunctionInterfaceMemberSuffix, StringComparison.Ordinal);

    public static bool IsRoutineInterfaceMember(string implementationType)
        => implementationType.EndsWith(RoutineInterfaceMemberSuffix, StringComparison.Ordinal);

    public static bool IsModuleInterfaceMember(string implementationType)
        => implementationType.EndsWith(ModuleInterfaceMemberSuffix, StringComparison.Ordinal);
}
