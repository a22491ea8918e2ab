/*
 * Wraps System.Type and MemberInfo reflection calls in static methods that reject a null type or
 * member with ArgumentNullException before any reflection runs. Most methods forward in one line
 * through the private Require helpers. Name lookups also pass through RequireName, and type arrays
 * pass through RequireAll, which checks every element. A few methods add logic of their own:
 * nullable unwrapping with either a fallback or an exception, default-value creation, an
 * interface-only check, and matching an open generic definition against a type, its interfaces and
 * its base chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Solverex.Base.Types
{
  public static class TypeRoutines
  {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string GetName(Type type)
    {
      return Require(type).Name;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string GetFullName(Type type)
    {
      // FullName is null for some types, such as generic parameters, so the simple Name is used in
      // that case.
      return Require(type).FullName ?? type.Name;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static string GetAssemblyQualifiedName(Type type)
    {
      // When AssemblyQualifiedName is null, this falls back to GetFullName, which can itself fall
      // back to Name.
      return Require(type).AssemblyQualifiedName ?? GetFullName(type);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Assembly GetAssembly(Type type)
    {
      return Require(type).Assembly;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type GetBaseType(Type type)
    {
      // BaseType is null for System.Object and for interfaces, and that null is passed straight
      // through.
      return Require(type).BaseType;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsClass(Type type)
    {
      return Require(type).IsClass;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsInterface(Type type)
    {
      return Require(type).IsInterface;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsEnum(Type type)
    {
      return Require(type).IsEnum;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsValueType(Type type)
    {
      return Require(type).IsValueType;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsPrimitive(Type type)
    {
      return Require(type).IsPrimitive;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsAbstract(Type type)
    {
      return Require(type).IsAbstract;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsSealed(Type type)
    {
      return Require(type).IsSealed;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsGenericType(Type type)
    {
      return Require(type).IsGenericType;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsGenericTypeDefinition(Type type)
    {
      return Require(type).IsGenericTypeDefinition;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsConstructedGenericType(Type type)
    {
      return Require(type).IsConstructedGenericType;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsGenericParameter(Type type)
    {
      return Require(type).IsGenericParameter;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsArray(Type type)
    {
      return Require(type).IsArray;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsByRef(Type type)
    {
      return Require(type).IsByRef;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsPointer(Type type)
    {
      return Require(type).IsPointer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNested(Type type)
    {
      return Require(type).IsNested;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsPublic(Type type)
    {
      return Require(type).IsPublic;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNestedPublic(Type type)
    {
      return Require(type).IsNestedPublic;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsVisible(Type type)
    {
      return Require(type).IsVisible;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsAssignableFrom(Type targetType, Type candidateType)
    {
      // Asks whether a value of candidateType can be stored in a variable of targetType; the
      // target comes first here, the reverse of IsAssignableTo below.
      return Require(targetType).IsAssignableFrom(Require(candidateType));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsAssignableTo(Type candidateType, Type targetType)
    {
      return Require(candidateType).IsAssignableTo(Require(targetType));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsInstanceOfType(Type targetType, object value)
    {
      // value is not null-checked; Type.IsInstanceOfType returns false for null.
      return Require(targetType).IsInstanceOfType(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsNullableValueType(Type type)
    {
      // GetUnderlyingType returns non-null only for a closed Nullable<T>: int? gives int and so
      // true, while int gives null and so false.
      return Nullable.GetUnderlyingType(Require(type)) is not null;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type GetNonNullableType(Type type)
    {
      // Example: int? yields int, while int or string yields the input unchanged; the input is
      // already known to be non-null from Require.
      return Nullable.GetUnderlyingType(Require(type)) ?? type;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type GetUnderlyingNullableType(Type type)
    {
      // Unlike GetNonNullableType, a non-Nullable input such as int throws
      // InvalidOperationException instead of returning itself.
      return Nullable.GetUnderlyingType(Require(type))
        ?? throw new InvalidOperationException($"Type '{type}' is not Nullable<T>.");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type GetElementType(Type type)
    {
      // Arrays, pointers and by-ref types have element types, so int[] gives int; List<int> has
      // none and throws.
      return Require(type).GetElementType()
        ?? throw new InvalidOperationException($"Type '{type}' does not have an element type.");
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int GetArrayRank(Type type)
    {
      // Type.GetArrayRank throws ArgumentException for a non-array type; for example, int[,] gives
      // 2.
      return Require(type).GetArrayRank();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<Type> GetInterfaces(Type type)
    {
      return Require(type).GetInterfaces();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<Type> GetGenericArguments(Type type)
    {
      return Require(type).GetGenericArguments();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type GetGenericTypeDefinition(Type type)
    {
      return Require(type).GetGenericTypeDefinition();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type MakeGenericType(Type genericTypeDefinition, params Type[] typeArguments)
    {
      // The definition and every type argument are null-checked first; MakeGenericType itself
      // throws if the type is not a generic definition or if the argument count does not match.
      return Require(genericTypeDefinition).MakeGenericType(RequireAll(typeArguments));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type MakeArrayType(Type elementType)
    {
      return Require(elementType).MakeArrayType();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type MakeArrayType(Type elementType, int rank)
    {
      // Passing rank 1 here gives the multidimensional-style array type of rank one, which differs
      // from the single-dimension array type returned by the overload without a rank.
      return Require(elementType).MakeArrayType(rank);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type MakeByRefType(Type type)
    {
      return Require(type).MakeByRefType();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Type MakePointerType(Type type)
    {
      return Require(type).MakePointerType();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ConstructorInfo? GetConstructor(Type type, BindingFlags bindingFlags, params Type[] parameterTypes)
    {
      // A null binder and null modifiers select reflection's default binding; the result is null
      // when no constructor matches the exact parameter types.
      return Require(type).GetConstructor(bindingFlags, null, RequireAll(parameterTypes), null);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<ConstructorInfo> GetConstructors(Type type, BindingFlags bindingFlags)
    {
      return Require(type).GetConstructors(bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MethodInfo? GetMethod(Type type, string name, BindingFlags bindingFlags)
    {
      // Null, empty or whitespace names are rejected before the lookup; a name-only GetMethod
      // throws AmbiguousMatchException when several overloads share the name.
      return Require(type).GetMethod(RequireName(name), bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static MethodInfo? GetMethod(Type type, string name, BindingFlags bindingFlags, params Type[] parameterTypes)
    {
      // Supplying parameter types picks one overload, so same-named methods do not cause
      // ambiguity; the result is null when none matches.
      return Require(type).GetMethod(RequireName(name), bindingFlags, null, RequireAll(parameterTypes), null);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<MethodInfo> GetMethods(Type type, BindingFlags bindingFlags)
    {
      return Require(type).GetMethods(bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static PropertyInfo? GetProperty(Type type, string name, BindingFlags bindingFlags)
    {
      return Require(type).GetProperty(RequireName(name), bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<PropertyInfo> GetProperties(Type type, BindingFlags bindingFlags)
    {
      return Require(type).GetProperties(bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FieldInfo? GetField(Type type, string name, BindingFlags bindingFlags)
    {
      return Require(type).GetField(RequireName(name), bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<FieldInfo> GetFields(Type type, BindingFlags bindingFlags)
    {
      return Require(type).GetFields(bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static EventInfo? GetEvent(Type type, string name, BindingFlags bindingFlags)
    {
      return Require(type).GetEvent(RequireName(name), bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<EventInfo> GetEvents(Type type, BindingFlags bindingFlags)
    {
      return Require(type).GetEvents(bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<MemberInfo> GetMembers(Type type, BindingFlags bindingFlags)
    {
      return Require(type).GetMembers(bindingFlags);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static object? CreateInstance(Type type)
    {
      // Activator needs a public parameterless constructor, which every value type has; for a
      // Nullable<T> type, the boxed empty value comes back as null.
      return Activator.CreateInstance(Require(type));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static object? CreateInstance(Type type, params object?[] args)
    {
      // args is not checked; Activator picks the constructor that matches the argument values.
      return Activator.CreateInstance(Require(type), args);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static object? GetDefaultValue(Type type)
    {
      Type resolvedType = Require(type);
      // Value types get their boxed default: int yields 0, and int? yields null because boxing an
      // empty Nullable<T> gives null. Reference types yield null.
      return resolvedType.IsValueType ? Activator.CreateInstance(resolvedType) : null;
    }

    public static bool ImplementsInterface(Type type, Type interfaceType)
    {
      Type resolvedType = Require(type);
      Type resolvedInterfaceType = Require(interfaceType);

      // Rejects a class or struct passed as interfaceType, so this cannot turn into a general
      // assignability test.
      if (!resolvedInterfaceType.IsInterface)
      {
        throw new ArgumentException("Specified type must be an interface.", nameof(interfaceType));
      }

      return resolvedInterfaceType.IsAssignableFrom(resolvedType);
    }

    public static bool IsOpenGenericAssignableTo(Type candidateType, Type openGenericTypeDefinition)
    {
      Type resolvedCandidateType = Require(candidateType);
      Type resolvedDefinition = Require(openGenericTypeDefinition);

      if (!resolvedDefinition.IsGenericTypeDefinition)
      {
        throw new ArgumentException("Specified type must be an open generic type definition.", nameof(openGenericTypeDefinition));
      }

      // First checks whether the candidate is itself a construction of the definition, for example
      // List<int> against List<>. A definition passed as the candidate also matches here, because
      // its GetGenericTypeDefinition is itself.
      if (resolvedCandidateType.IsGenericType && resolvedCandidateType.GetGenericTypeDefinition() == resolvedDefinition)
      {
        return true;
      }

      // Next checks implemented interfaces, which GetInterfaces lists including inherited ones, so
      // List<int> matches IEnumerable<>.
      foreach (Type interfaceType in resolvedCandidateType.GetInterfaces())
      {
        if (interfaceType.IsGenericType && interfaceType.GetGenericTypeDefinition() == resolvedDefinition)
        {
          return true;
        }
      }

      // Finally walks the base chain up to Object, so a class deriving from Collection<string>
      // matches Collection<>; the loop ends when BaseType becomes null.
      for (Type? baseType = resolvedCandidateType.BaseType; baseType is not null; baseType = baseType.BaseType)
      {
        if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == resolvedDefinition)
        {
          return true;
        }
      }

      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool HasAttribute<TAttribute>(MemberInfo member, bool inherit = true)
      where TAttribute : Attribute
    {
      // inherit decides whether attributes declared on ancestors count as present.
      return Require(member).IsDefined(typeof(TAttribute), inherit);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static TAttribute? GetAttribute<TAttribute>(MemberInfo member, bool inherit = true)
      where TAttribute : Attribute
    {
      // Returns null when no attribute matches and throws AmbiguousMatchException when more than
      // one matches.
      return Require(member).GetCustomAttribute<TAttribute>(inherit);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IReadOnlyList<TAttribute> GetAttributes<TAttribute>(MemberInfo member, bool inherit = true)
      where TAttribute : Attribute
    {
      // ToArray gathers the lazily produced sequence into an array so that it can be returned as a
      // list.
      return Require(member).GetCustomAttributes<TAttribute>(inherit).ToArray();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IList<CustomAttributeData> GetCustomAttributeData(MemberInfo member)
    {
      // Reads attribute metadata through CustomAttributeData, which does not run the attribute
      // constructors.
      return CustomAttributeData.GetCustomAttributes(Require(member));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Type Require(Type type)
    {
      // The exception always names the parameter 'type', even when the caller's own argument was
      // named targetType or candidateType.
      return type ?? throw new ArgumentNullException(nameof(type));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static MemberInfo Require(MemberInfo member)
    {
      return member ?? throw new ArgumentNullException(nameof(member));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static string RequireName(string name)
    {
      // Rejects null, empty and whitespace-only strings; the exception always names the parameter
      // 'name'.
      if (string.IsNullOrWhiteSpace(name))
      {
        throw new ArgumentException("Value cannot be null or whitespace.", nameof(name));
      }

      return name;
    }

    /// <summary>
    /// A null array throws ArgumentNullException, and the first null element throws
    /// ArgumentException naming its index, so [typeof(int), null] reports index 1. An empty array
    /// passes unchanged.
    /// </summary>
    private static Type[] RequireAll(Type[] types)
    {
      if (types is null)
      {
        throw new ArgumentNullException(nameof(types));
      }

      for (int i = 0; i < types.Length; i++)
      {
        if (types[i] is null)
        {
          throw new ArgumentException($"Type array contains null at index {i}.", nameof(types));
        }
      }

      return types;
    }
  }
}
