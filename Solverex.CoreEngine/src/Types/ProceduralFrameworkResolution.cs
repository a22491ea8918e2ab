using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Solverex.CoreEngine.Types;

/// <summary>
/// Resolves implementation registrations from a framework base type first and Solverex contract interface second.
/// </summary>
public static class ProceduralFrameworkResolution
{
    /// <summary>
    /// Describes every base type and interface an instance declares, nearest ancestry first.
    /// Direct ancestry outranks interfaces at every step: an interface contributes nothing until
    /// each concrete base has declined. That ordering is what lets a framework refuse an
    /// unrecognised base type without hiding an interface the same type also declares.
    /// </summary>
    public static IEnumerable<Type> DescribeCandidateBaseTypes(Type? instanceType)
    {
        if (instanceType is null) yield break;

        // The class chain includes the type itself and ends with System.Object. For an interface
        // type, BaseType is null, so only the interface itself comes before its contracts.
        for (var candidate = instanceType; candidate is not null; candidate = candidate.BaseType)
            yield return candidate;

        foreach (var contract in DescribeImplementedInterfaces(instanceType))
            yield return contract;
    }

    /// <summary>
    /// Describes the interfaces an instance implements, ordered most-derived first so a contract
    /// that builds on another is tried before the one it builds on.
    /// </summary>
    public static IReadOnlyList<Type> DescribeImplementedInterfaces(Type? instanceType)
    {
        if (instanceType is null) return Array.Empty<Type>();

        var contracts = instanceType.GetInterfaces();
        var ordered = new List<Type>();
        // Ranks each contract by how many of the other contracts it extends. For IB : IA, IB
        // scores 1 and IA scores 0, so IB comes first. The sort is stable, so ties keep
        // GetInterfaces order.
        ordered.AddRange(
            contracts
                .OrderByDescending(contract => contracts.Count(other =>
                    !ReferenceEquals(contract, other) && other.IsAssignableFrom(contract))));

        return ordered.AsReadOnly();
    }

    public static bool TryResolve<TRegistration>(
        IReadOnlyDictionary<Type, TRegistration> registrations,
        Type? instanceType,
        out TRegistration registration)
    {
        ArgumentNullException.ThrowIfNull(registrations);

        foreach (var candidateType in DescribeCandidateBaseTypes(instanceType))
        {
            // The first candidate with a registration wins. A registration on System.Object
            // therefore catches every class type that has no nearer match.
            if (registrations.TryGetValue(candidateType, out registration!))
            {
                return true;
            }
        }

        registration = default!;
        return false;
    }

    public static Type? DescribeAuthoredBaseType(Type? instanceType)
    {
        if (instanceType is null)
        {
            return null;
        }

        // Example: class App : Host gives Host. App : IB, where IB : IA, gives IB. A bare class
        // gives itself.
        if (instanceType.BaseType is not null && instanceType.BaseType != typeof(object))
        {
            return instanceType.BaseType;
        }

        var implementedContracts = DescribeImplementedInterfaces(instanceType);
        if (implementedContracts.Count == 0)
        {
            return instanceType;
        }

        return implementedContracts[0];
    }
}
