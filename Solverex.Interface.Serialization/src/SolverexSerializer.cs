/*
 * Lets callers holding only a runtime Type rebuild an ISolverexSerializable from text or bytes by
 * closing the matching generic method over that type and invoking it. Both entry points share one
 * helper that validates input, checks the interface and unwraps reflection exceptions.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Solverex.Interface.Serialization;

/// <summary>Provides generic helpers for interacting with <see cref="ISolverexSerializable"/> implementations across multiple formats.</summary>
public static partial class SolverexSerializer
{
    /// <summary>
    /// Resolved once at type initialization; Single throws unless exactly one public static generic
    /// DeserializeText exists, making the whole class unusable.
    /// </summary>
    private static readonly MethodInfo DeserializeTextMethod = typeof(SolverexSerializer)
        .GetMethods(BindingFlags.Public | BindingFlags.Static)
        .Single(method => method.Name == nameof(DeserializeText) && method.IsGenericMethodDefinition);

    /// <summary>
    /// The single byte[] parameter picks the byte-array overload among generic Deserialize methods.
    /// </summary>
    private static readonly MethodInfo DeserializeFromBytesMethod = typeof(SolverexSerializer)
        .GetMethods(BindingFlags.Public | BindingFlags.Static)
        .Single(method =>
            method.Name == nameof(Deserialize) &&
            method.IsGenericMethodDefinition &&
            method.GetParameters() is { Length: 1 } parameters &&
            parameters[0]?.ParameterType == typeof(byte[]));

    /// <summary>Reconstructs a strongly-typed instance from its textual representation using reflection.</summary>
    public static ISolverexSerializable DeserializeTextGeneric(Type type, string text) =>
        InvokeDeserializeGeneric(type, text, DeserializeTextMethod, "text");

    /// <summary>Reconstructs a strongly-typed instance from its binary representation using reflection.</summary>
    public static ISolverexSerializable DeserializeGeneric(Type type, byte[] data) =>
        InvokeDeserializeGeneric(type, data, DeserializeFromBytesMethod, "data");

    private static ISolverexSerializable InvokeDeserializeGeneric(Type type, object input, MethodInfo definition, string argumentName)
    {
        ArgumentNullException.ThrowIfNull(type);
        ArgumentNullException.ThrowIfNull(input, argumentName);

        // Checked first so an unrelated type gets an ArgumentException rather than a constraint
        // failure from MakeGenericMethod.
        if (!typeof(ISolverexSerializable).IsAssignableFrom(type))
        {
            throw new ArgumentException($"{type.FullName} does not implement {nameof(ISolverexSerializable)}.", nameof(type));
        }

        try
        {
            return (ISolverexSerializable)definition.MakeGenericMethod(type).Invoke(null, [input])!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            // Rethrows the target's own exception with its original stack trace; the throw below
            // never runs and only satisfies the need for every path to return or throw.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }
}
