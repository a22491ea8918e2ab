namespace Solverex.CoreEngine.Types;

using System;
using Solverex.Abstraction;

/// <summary>
/// Represents a definition of a module member including its type, access modifier, data type, name, and comment.
/// </summary>
/// <param name="MemberType">The type of the module member.</param>
/// <param name="AccessModifier">The access modifier of the module member.</param>
/// <param name="DataType">The data type of the module member.</param>
/// <param name="MemberName">The name of the module member.</param>
/// <param name="Comment">The comment describing the module member.</param>
public record struct ModuleMemberDefinition(ModuleDataMemberType MemberType, ModuleMemberAccessModifier AccessModifier, Type DataType, string MemberName, string Comment);
