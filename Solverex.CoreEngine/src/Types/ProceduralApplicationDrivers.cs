using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Solverex.CoreEngine.Types;

/// <summary>
/// Locates the framework that executes a procedural base type and delegates to it. A SOLVEREX base
/// type declares its framework as a <see cref="ProceduralApplicationDriverAttribute"/>, because
/// Solverex.CoreEngine defines the vocabulary several frameworks share and must not depend on any
/// of them. Where no assembly is at hand to be referenced, the framework registers itself at
/// host start instead.
/// </summary>
public static class ProceduralApplicationDrivers
{
    private static readonly Dictionary<Type, string> HostDrivers = new();
    private static readonly object HostDriversLock = new();

    /// <summary>
    /// Executes the application's body through the framework that declares it. Returns false when
    /// no framework claims the base type — which is not an error: a document carrying code but no
    /// semantics of its own is ordinary, and hosting it falls back to running the code alone.
    /// </summary>
    public static bool TryRun(object application)
    {
        ArgumentNullException.ThrowIfNull(application);

        // No candidate naming a driver is the ordinary false case. A named driver that cannot be
        // loaded or created throws instead.
        var driverName = DescribeDriverTypeName(application.GetType());
        if (driverName is null) return false;

        // The base type is in hand, so the framework's own assembly already is too: once it has
        // been loaded, the driver type is resolvable in this same domain.
        var driver = Activator.CreateInstance(
            Type.GetType(driverName) ?? ResolveFromLoadedAssemblies(driverName)
            ?? throw new InvalidOperationException(
                $"{application.GetType().Name} declares the driver `{driverName}`, which this host could not load. " +
                $"The document was authored against a framework that is not installed here."))
            as IProceduralApplicationDriver;

        // A type that loads but does not implement the interface is refused rather than skipped.
        if (driver is null)
            throw new InvalidOperationException($"`{driverName}` is not an {nameof(IProceduralApplicationDriver)}.");

        driver.RunApplication(application);
        return true;
    }

    /// <summary>
    /// Executes the application by whatever means its base type declares, falling back to the
    /// application's own entry callback.
    /// </summary>
    /// <remarks>
    /// The fallback is the shape a base type gives itself when its framework need not register with
    /// the host: the application runs its own terms, and the callback reaches into the executing
    /// framework's assembly to drive them there. What it may not do is fail silently — an
    /// application with neither a driver nor an entry callback could never observably do anything,
    /// so it is refused outright rather than hosted as a run that returned nothing.
    /// </remarks>
    public static void Run(object application)
    {
        ArgumentNullException.ThrowIfNull(application);
        // The driver is always tried first. The entry callback runs only when no candidate base
        // type or interface names a driver.
        if (TryRun(application) || TryRunEntry(application)) return;

        throw new InvalidOperationException(
            $"`{ProceduralFrameworkResolution.DescribeAuthoredBaseType(application.GetType())?.Name ?? application.GetType().Name}` declares no framework " +
            "to run implementations of it, and has no entry callback of its own to fall back on. Nothing can start " +
            "this program; the framework that executes this base type has to declare itself on it.");
    }

    /// <summary>
    /// Invokes the application's own zero-argument entry callback, when its type declares one that
    /// is not merely inherited from <see cref="object"/>. A method named RunEntry is preferred,
    /// and one named Start is tried after it.
    /// </summary>
    private static bool TryRunEntry(object application)
    {
        // Only zero-parameter overloads match. When RunEntry exists, Start is never looked up,
        // even if RunEntry is declared further up the hierarchy.
        var entry =
            application.GetType().GetMethod(
                "RunEntry",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy,
                binder: null,
                types: Type.EmptyTypes,
                modifiers: null)
            ?? application.GetType().GetMethod(
                "Start",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy,
                binder: null,
                types: Type.EmptyTypes,
                modifiers: null);

        if (entry is null || entry.DeclaringType == typeof(object)) return false;

        // Any return value is discarded. An exception thrown by the callback arrives wrapped in a
        // TargetInvocationException.
        entry.Invoke(application, null);
        return true;
    }

    /// <summary>
    /// Registers a driver for a base type that may not be decorated — its assembly is not at hand
    /// to be referenced, or it is shared across frameworks at package-load time. The registration
    /// is per-process, which is what a host driver is: one executable hosts one framework.
    /// </summary>
    public static void RegisterHostDriver(Type baseType, string driverTypeName)
    {
        ArgumentNullException.ThrowIfNull(baseType);
        ArgumentException.ThrowIfNullOrEmpty(driverTypeName);

        // A repeat registration for the same base type replaces the earlier one, so the last
        // caller wins.
        lock (HostDriversLock) HostDrivers[baseType] = driverTypeName;
    }

    /// <returns>
    /// The driver declared for the framework the base type is written against, or null when
    /// neither the type nor its interfaces declare one.
    /// </returns>
    /// <remarks>
    /// Direct ancestry is walked first, nearest first: an interface is reached only after every
    /// concrete base type has declined. An assembly can implement interfaces of frameworks it
    /// knows nothing about, and a walk that tried interfaces first would let any of them answer
    /// in place of the framework the type actually extends.
    /// </remarks>
    public static string? DescribeDriverTypeName(Type implementationType)
    {
        foreach (var candidate in ProceduralFrameworkResolution.DescribeCandidateBaseTypes(implementationType))
        {
            // Only attributes placed on this exact candidate count. Inherited ones would let a
            // nearer type answer with a farther type's driver and break nearest-first order.
            var attribute = candidate
                .GetCustomAttributes(typeof(ProceduralApplicationDriverAttribute), inherit: false)
                .OfType<ProceduralApplicationDriverAttribute>()
                .FirstOrDefault();

            if (attribute is not null) return attribute.DriverTypeName;

            // At one candidate a declared attribute outranks a host registration. Any registration
            // on a nearer candidate still beats an attribute further up.
            lock (HostDriversLock)
            {
                if (HostDrivers.TryGetValue(candidate, out var hostDriver)) return hostDriver;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches by namespace-qualified full name only, in whatever order the domain lists its
    /// assemblies, so the first loaded assembly defining that name wins.
    /// </summary>
    private static Type? ResolveFromLoadedAssemblies(string typeName)
    {
        // Drop the assembly, version and culture parts of an assembly-qualified name; what
        // remains is the full name, case-sensitive.
        var bare = typeName.Split(',')[0].Trim();
        return AppDomain.CurrentDomain
            .GetAssemblies()
            .Select(assembly => assembly.GetType(bare, throwOnError: false))
            .FirstOrDefault(type => type is not null);
    }
}
