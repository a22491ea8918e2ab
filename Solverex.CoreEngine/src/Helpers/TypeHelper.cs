using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Solverex.CoreEngine;
using Solverex.CoreEngine.Primitives;
using Solverex.Interface.Serialization;
using Solverex.Matrix; using Solverex.Mathematics;

namespace Solverex.CoreEngine.Helpers;

public static class TypeHelper
{
    public static System.Type[] GetTypesSafely(this Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // A partial load reports unloaded types as null entries; only the loaded ones are
            // returned so a single broken dependency does not hide the whole assembly.
            return ex.Types
                     .Where(type => type != null)
                     .Select(type => type!)
                     .ToArray();
        }
        catch (Exception)
        {
            // Any other failure yields an empty set so scans over all loaded assemblies keep
            // going.
            return Array.Empty<System.Type>();
        }
    }
    public static IEnumerable<System.Type> GetLoadedTypes()
    {
        return AppDomain.CurrentDomain
                        .GetAssemblies()
                        .SelectMany(GetTypesSafely);
    }
    public static string FriendlyTypeNameForUI(System.Type type)
    {
        // Nullable types are named by their underlying type, so int? displays as "int".
        System.Type underlying = Nullable.GetUnderlyingType(type) ?? type;

        if (underlying == typeof(System.String)) return "string";
        if (underlying == typeof(System.Boolean)) return "bool";
        if (underlying == typeof(System.Byte)) return "byte";
        if (underlying == typeof(System.SByte)) return "sbyte";
        if (underlying == typeof(System.Int16)) return "short";
        if (underlying == typeof(System.UInt16)) return "ushort";
        if (underlying == typeof(System.Int32)) return "int";
        if (underlying == typeof(System.UInt32)) return "uint";
        if (underlying == typeof(System.Int64)) return "long";
        if (underlying == typeof(System.UInt64)) return "ulong";
        if (underlying == typeof(System.Single)) return "float";
        if (underlying == typeof(System.Double)) return "double";
        if (underlying == typeof(System.Decimal)) return "decimal";
        if (underlying == typeof(System.Numerics.Vector2)) return "Vector2";

        if (underlying.IsArray)
            return FriendlyTypeNameForUI(underlying.GetElementType()!) + "[]";

        if (underlying.IsGenericType)
        {
            string name = underlying.Name;
            var backtickIndex = name.IndexOf('`');
            if (backtickIndex >= 0)
                name = name.Substring(0, backtickIndex);

            // Generic arguments are named recursively, so List<int[]> displays as "List<int[]>".
            var args = string.Join(", ", underlying.GetGenericArguments().Select(FriendlyTypeNameForUI));
            return $"{name}<{args}>";
        }

        return underlying.Name;
    }
    public static bool IsSimpleEditable(System.Type t)
    {
        if (t == typeof(string)) return true;
        if (t == typeof(bool)) return true;
        if (t.IsEnum) return true;

        if (t == typeof(byte) || t == typeof(sbyte) ||
            t == typeof(short) || t == typeof(ushort) ||
            t == typeof(int) || t == typeof(uint) ||
            t == typeof(long) || t == typeof(ulong) ||
            t == typeof(float) || t == typeof(double) ||
            t == typeof(decimal)) return true;

        if (t == typeof(System.Numerics.Vector2)) return true;

        return false;
    }
    public static bool IsNumeric(System.Type type)
    {
        // Nullable<T> is unwrapped first, so int? counts as numeric.
        type = Nullable.GetUnderlyingType(type) ?? type;

        return type == typeof(System.Byte) ||
               type == typeof(System.SByte) ||
               type == typeof(System.Int16) ||
               type == typeof(System.UInt16) ||
               type == typeof(System.Int32) ||
               type == typeof(System.UInt32) ||
               type == typeof(System.Int64) ||
               type == typeof(System.UInt64) ||
               type == typeof(System.Single) ||
               type == typeof(System.Double) ||
               type == typeof(System.Decimal);
    }
    public static bool IsInteger(System.Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;

        return type == typeof(System.Byte) ||
               type == typeof(System.SByte) ||
               type == typeof(System.Int16) ||
               type == typeof(System.UInt16) ||
               type == typeof(System.Int32) ||
               type == typeof(System.UInt32) ||
               type == typeof(System.Int64) ||
               type == typeof(System.UInt64);
    }
    public static bool IsSolverexNumericalType(System.Type inputType) {
        System.Type underlyingType = inputType;

        if(Nullable.GetUnderlyingType(inputType) != null) {
            underlyingType = Nullable.GetUnderlyingType(inputType);
        }

        TypeCode tc = System.Type.GetTypeCode(underlyingType);
        switch (tc) {
            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.Int32:
            case TypeCode.Int64:
            case TypeCode.UInt16:
            case TypeCode.UInt32:
            case TypeCode.UInt64:
            case TypeCode.Single:
            case TypeCode.Double:
            case TypeCode.Decimal:
                return true;
            default:
                return false;
        }
    }
    public static bool IsDateOrTimeType(System.Type inputType) {
        System.Type underlyingType = inputType;

        if (Nullable.GetUnderlyingType(inputType) != null) {
            underlyingType = Nullable.GetUnderlyingType(inputType);
        }

        if (new System.Type[] {
            typeof(System.DateTime),
            typeof(System.DateOnly),
            typeof(System.TimeOnly),
            typeof(System.TimeSpan)
        }.Contains(underlyingType)) {
            return true;
        }

        return false;
    }
    public static bool IsTypePrimitiveSerializable(Type dataType) {
        return new System.Type[] {
            typeof(System.Boolean),
            typeof(System.Double),
            typeof(System.String),
            typeof(System.DateTime),
        }.Contains(dataType);
    }
    public static bool IsSimpleType(Type type) {
        if (type.IsPrimitive
        || type.IsEnum
        || type == typeof(string)
        || type == typeof(decimal)
        || type == typeof(DateTime)
        || type == typeof(DateTimeOffset)
        || type == typeof(TimeSpan)
        || type == typeof(Guid)) {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Tries to determine if a type (testType) is a direct element type of a collection.
    /// </summary>
    public static bool IsElementTypeOf(Type testType, Type collectionType) {
        if (testType == null || collectionType == null)
            return false;

        if (collectionType.IsArray) {
            // Any array whose element is an open generic parameter counts as a match for every
            // test type.
            return collectionType.GetElementType() == testType || collectionType.GetElementType().IsGenericParameter;
        }

        if (collectionType.IsGenericType) {
            var genericArgs = collectionType.GetGenericArguments();
            // Any single-argument generic matches on its argument alone, even if it is not
            // enumerable, so a wrapper such as Nullable<T> would count here.
            if (genericArgs.Length == 1 && genericArgs[0] == testType) {
                return true;
            }
        }

        var enumerableInterface = collectionType
            .GetInterfaces()
            .FirstOrDefault(i =>
                i.IsGenericType &&
                i.GetGenericTypeDefinition() == typeof(IEnumerable<>) &&
                i.GetGenericArguments()[0] == testType);

        if (enumerableInterface != null) {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Check if the provided type is either a collection, iLIst etc
    /// </summary>
    public static bool TypeIsCollection(System.Type t, bool ignoreString = true)
    {
        if (ignoreString && t == typeof(string))
        {
            return false;
        }

        if (t.IsArray)
        {
            return true;
        }

        return typeof(System.Collections.IEnumerable).IsAssignableFrom(t);
    }
    /// <summary>
    /// Likely that the type would cause automated dispatching.
    /// Indeterminate case.
    /// </summary>
    public static bool WouldRequireAutomaticDispatch(System.Type elementType, System.Type collectionType) {
        // Object element types and types already assignable from the collection never dispatch,
        // since the whole collection can be passed as one value.
        if (elementType == typeof(object) || elementType.IsAssignableFrom(collectionType)) {
            return false;
        }

        //  For special generic cases //
        //  For indeterminate case (argument side) (e.g. T[] to List<T> etc) // 
        if (elementType.IsArray && IsGenericArrayLike(collectionType, out var innerFragment) && innerFragment.IsGenericParameter) {
            return false;
        }

        if(IsElementTypeOf(elementType, collectionType)) {
            return true;
        }
        
        // SolverexTensor1D is special-cased as a collection of doubles, since element detection by
        // interfaces does not report it.
        if (
            elementType == typeof(Double)
            && collectionType == typeof(Solverex.Matrix.SolverexTensor1D)
        )
        {
            return true;
        }
        
        return false;
    }
    /// <summary>
    /// Return true if serializable compound values.
    /// </summary>
    public static bool IsSimpleCompoundValues(System.Type inputType) {
        return IsSimpleCompoundValues(inputType, new HashSet<System.Type>());
    }

    /// <summary>
    /// Recursive detector for "simple/serializable compound values":
    /// - Not primitive/string
    /// - Not tuples
    /// - Not collections
    /// - Not delegates
    /// - Value types and [Serializable] types are accepted directly
    /// - Otherwise a non-abstract class with a public parameterless constructor
    /// - Has at least one public, writable property or field
    /// - All writable members are themselves "simple" (recursively)
    /// </summary>
    private static bool IsSimpleCompoundValues(System.Type inputType, HashSet<System.Type> visiting)
    {
        // Member types are accepted if simple, DateOnly or TimeOnly; collections and nested
        // complex types are only explored while depth stays positive.
        bool IsAutoSerializableMemberType(System.Type mt, int depth)
        {
            mt = Nullable.GetUnderlyingType(mt) ?? mt;

            if (IsSimpleType(mt) || mt.IsEnum)
                return true;

            // Allow DateOnly/TimeOnly explicitly.
            if (mt == typeof(System.DateOnly) || mt == typeof(System.TimeOnly))
                return true;

            // Callers pass depth 2, but the nested call below starts a fresh member check with
            // depth 2 again, so the recursion is bounded by the visiting set rather than by depth.
            if (depth <= 0)
                return false;

            if (IsPrimitiveArrayOrModifiableCollection(mt))
                return true;

            // Prevent infinite recursion on self-referential or cyclic complex types.
            if (visiting.Contains(mt))
                return true;

            return IsSimpleCompoundValues(mt, visiting);
        }

        if (inputType == null)
            return false;

        inputType = Nullable.GetUnderlyingType(inputType) ?? inputType;

        // If we're currently exploring this type, treat as fine (avoid infinite recursion).
        if (!visiting.Add(inputType))
            return true;

        try
        {
            // Fast filters
            if (IsSimpleType(inputType))
                return false;

            if (IsTuples(inputType))
                return false;

            if (TypeIsCollection(inputType))
                return false;

            if (typeof(Delegate).IsAssignableFrom(inputType))
                return false;

            if (typeof(Exception).IsAssignableFrom(inputType))
                return false;  // optional: exclude exceptions from "serializable compound values"

            // Exclude common framework/reflection "non-model" types
            if (typeof(MemberInfo).IsAssignableFrom(inputType))
                return false;

            if (inputType == typeof(System.Type))
                return false;

            // Pointers/byrefs are edge cases that complicate serializability
            if (inputType.IsPointer)
                return false;

            // Open generics are not concrete serializable values
            if (inputType.ContainsGenericParameters)
                return false;

            // Value-type structs: treat as OK if non-primitive and no unsafe/byref tricks
            if (inputType.IsValueType && !inputType.IsPrimitive && !inputType.IsEnum)
                return true;

            // Types marked [Serializable] are accepted as they are
            if (inputType.IsSerializable)
                return true;

            // Needs a public parameterless constructor for round-trip de/serializers
            if (!inputType.IsClass || inputType.IsAbstract)
                return false;

            if (inputType.IsClass && inputType.GetConstructor(System.Type.EmptyTypes) == null)
                return false;

            // Collect "data members" (readable/writable properties + fields)
            var runtimeProps = inputType
                .GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0)  // no indexers
                .Where(p => p.CanRead);

            var fields = inputType.GetFields(BindingFlags.Instance | BindingFlags.Public);

            // Must have at least 1 data member
            var propsCount = 0;
            var fieldsCount = 0;

            foreach (var p in runtimeProps)
            {
                var isWritable = p.CanWrite && p.SetMethod != null && p.SetMethod.IsPublic;
                var isReadableCollection = TypeIsCollection(p.PropertyType);

                // Read-only properties still count when they are collections, since a deserializer
                // can fill an existing collection instance.
                if (!isWritable && !isReadableCollection)
                    continue;

                propsCount++;

                if (!IsAutoSerializableMemberType(p.PropertyType, 2))
                    return false;
            }

            foreach (var f in fields)
            {
                if (f.IsInitOnly) // readonly
                    continue;

                fieldsCount++;

                if (!IsAutoSerializableMemberType(f.FieldType, 2))
                    return false;
            }

            // A class with no writable public data member is rejected, so an empty public class is
            // not a compound value.
            return propsCount + fieldsCount > 0;
        }
        finally
        {
            visiting.Remove(inputType);
        }
    }

    /// <summary>
    /// Is type has default constructor.
    /// </summary>
    public static bool HasDefaultConstructor(System.Type t) {
        if (t.IsValueType)
            return true;

        return t.GetConstructor(System.Type.EmptyTypes) != null;
    }
    public static bool IsPrimitiveOrString(System.Type t) {
        return t.IsPrimitive || t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t.IsEnum;
    }
    /// <summary>
    /// Returns true if the provided CLR type is a "graph compatible type" where:
    /// - it's a T[] or modifiable collection
    /// - collection has a valid element type (to avoid losing element type info when exporting)
    /// - collection element is a type that IS NOT complex object
    /// </summary>
    public static bool IsPrimitiveArrayOrModifiableCollection(System.Type inputType) {
        static bool IsElementSimpleEnough(System.Type et) {
            // Avoid ambiguous nested collections and arbitrary complex objects.
            // Allow: primitives, string, decimal, DateTime, DateOnly/TimeOnly, enums, Nullable<T> thereof.
            et = Nullable.GetUnderlyingType(et) ?? et;
            return IsSimpleType(et) || et.IsEnum || et == typeof(System.DateOnly) || et == typeof(System.TimeOnly);
        }

        if (inputType == null)
        {
            return false;
        }

        inputType = Nullable.GetUnderlyingType(inputType) ?? inputType;

        if (inputType == typeof(string))
        {
            return false;
        }

        if (IsTuples(inputType))
        {
            return false;
        }

        // Open generic types are rejected because their element type cannot be known when
        // exporting.
        if (inputType.ContainsGenericParameters)
        {
            return false;
        }

        // Arrays
        if (inputType.IsArray)
        {
            var et = inputType.GetElementType();
            return et != null && IsElementSimpleEnough(et);
        }

        // Dictionaries are not arrays/collections
        if (typeof(System.Collections.IDictionary).IsAssignableFrom(inputType) ||
            inputType.GetInterfaces().Any(i =>
                i.IsGenericType &&
                i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>)))
        {
            return false;
        }

        // IList / ICollection path: these are definitely modifiable/collection-like
        if (typeof(System.Collections.IList).IsAssignableFrom(inputType) ||
            typeof(System.Collections.ICollection).IsAssignableFrom(inputType))
        {
            var listElementType = GetElementTypeForIList(inputType);
            return typeof(System.Collections.IEnumerable).IsAssignableFrom(inputType) &&
                   listElementType != null && IsElementSimpleEnough(listElementType);
        }

        // "Modifiable" check: must be enumerable + known BCL generic collection interfaces.
        var elementType = TryGetEnumerableElementType(inputType);
        if (elementType == null)
        {
            return false;
        }

        var likelyModifiable =
            inputType.GetInterfaces().Any(i =>
                i.IsGenericType &&
                i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.ICollection<>)) ||
            inputType.GetInterfaces().Any(i =>
                i.IsGenericType &&
                i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IList<>)) ||
            (inputType.IsGenericType &&
             (
                 inputType.GetGenericTypeDefinition() == typeof(System. Collections.Generic.List<>) ||
                 inputType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.HashSet<>) ||
                 inputType.GetGenericTypeDefinition().FullName == "System.Collections.ObjectModel.ObservableCollection`1"
             ));

        if (!likelyModifiable)
        {
            return false;
        }

        return IsElementSimpleEnough(elementType);
    }
    /// <summary>
    /// Check if a value is a tuple value.
    /// </summary>
    public static bool IsTuples(Type inputType) {
        if (inputType == null) return false;

        Type underlying = Nullable.GetUnderlyingType(inputType) ?? inputType;

        if (!underlying.IsGenericType) return false;

        Type gtd = underlying.GetGenericTypeDefinition();

        if (gtd == typeof(Tuple<>)
            || gtd == typeof(Tuple<,>)
            || gtd == typeof(Tuple<,,>)
            || gtd == typeof(Tuple<,,,>)
            || gtd == typeof(Tuple<,,,,>)
            || gtd == typeof(Tuple<,,,,,>)
            || gtd == typeof(Tuple<,,,,,,>)
            || gtd == typeof(Tuple<,,,,,,,>))
            return true;

        if (gtd == typeof(ValueTuple<>)
            || gtd == typeof(ValueTuple<,>)
            || gtd == typeof(ValueTuple<,,>)
            || gtd == typeof(ValueTuple<,,,>)
            || gtd == typeof(ValueTuple<,,,,>)
            || gtd == typeof(ValueTuple<,,,,,>)
            || gtd == typeof(ValueTuple<,,,,,,>)
            || gtd == typeof(ValueTuple<,,,,,,,>))
            return true;

        // Any other type implementing ITuple
        if (typeof(ITuple).IsAssignableFrom(underlying)) return true;

        return false;
    }
    public static Type TryGetEnumerableElementType(Type t) {
        if (t.IsGenericType) {
            // The type itself is checked along with its interfaces so that IEnumerable<T> used
            // directly is found; non-generic types always return null even if they implement
            // IEnumerable<T>.
            foreach (var i in t.GetInterfaces().Concat(new[] { t })) {
                if (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)) {
                    return i.GetGenericArguments()[0];
                }
            }
        }

        return null!;
    }
    /// <summary>
    /// Checks if the provided object can be converted to the provided type.
    /// </summary>
    /// <remarks>
    /// This method handles most standard conversions as per <see cref="TryConvert(object, Type, out object)"/> with some caveats.
    /// - If the type of the object is an array, this method checks that the destination also is an array.
    /// If so, it checks that the destination's element type can be constructed from the source's element type.
    /// Note that: this shadows the return value of Array.IsAssignableFrom (which returns false for array instances)
    /// in exchange for the better handling of arrays.
    /// </remarks>
    /// <param name="instance">Object to convert.</param>
    /// <param name="to">Type to convert it to.</param>
    public static bool CanConvert(object instance, System.Type to) {
        return CanConvert(instance.GetType(), to);
    }
    /// <summary>
    /// Checks if the provided type can be converted to the provided type.
    /// </summary>
    /// <param name="from">Type to convert from.</param>
    /// <param name="to">Type to convert to.</param>
    public static bool CanConvert(Type from, Type to) {
        // Each check here mirrors a path in TryConvert, so the two must be changed together or
        // CanConvert will report conversions that TryConvert cannot perform, or miss ones it can.
        if (from == to || to.IsAssignableFrom(from)) {
            return true;
        }

        if (to.IsByRef && to.GetElementType().IsAssignableFrom(from)) {
            return true;
        }

        // Generic Param Saving
        if (IsGenericArrayLike(from, out var elementType) && elementType.IsGenericParameter) {
            // A source whose element type is an open generic parameter (for example T[] or
            // List<T>) is accepted for any array target, or for a constructed type of the same
            // generic definition, because the element type is only known at dispatch time.
            if (to.IsArray || from.IsGenericType && to.IsConstructedGenericType && from.GetGenericTypeDefinition() == to.GetGenericTypeDefinition()) {
                return true;
            }
        }

        // Fast/simple cases.
        if (TypeDescriptor.GetConverter(from).CanConvertTo(to)) {
            return true;
        }
        if (from == typeof(string)) {
            // Text is accepted for numeric targets and for ISolverexSerializable targets without
            // checking the content; parsing can still fail later.
            if (IsSolverexNumericalType(to)  || typeof(ISolverexSerializable).IsAssignableFrom(to)) {
                return true;
            }
        }

        // Every type is reported as convertible to string, whether or not a converter exists.
        if (to == typeof(string)) {
            return true;
        }

        if (to.GetConstructor(new[] { from }) != null) {
            return true;
        }

        // The first lookup finds an operator declared on the target, the second one declared on
        // the source; both require exact parameter and return types, unlike the ancestry scan used
        // by TryConvert.
        if (GetMethod(to, "op_Implicit", new[] { from }, to) != null
            || GetMethod(from, "op_Implicit", new[] { from }, to)?.ReturnType == to) {
            return true;
        }

        // Trying to convert a graph compatible type definition // 
        if (from == typeof(GraphInputOutputDefinition) && to != typeof(GraphInputOutputDefinition) && to.GetElementType() != typeof(GraphInputOutputDefinition)) {
            if(to.GetElementType()?.GetElementType() != typeof(GraphInputOutputDefinition)){
                return true;
            }
        }
        if (from != typeof(GraphInputOutputDefinition) && to == typeof(GraphInputOutputDefinition)) {
            return true;
        }

        return false;
    }
    /// <summary>
    /// Tries to convert the provided object to the provided type, using a multitude of methods:
    /// safe assignment, advanced type converters, search for common op_Implicit and op_Explicit
    /// conversions, fallback to any built-in interface supporting this conversion, manual search
    /// for op_Implicit and op_Explicit conversions.
    /// </summary>
    /// <param name="instance">Object to convert.</param>
    /// <param name="to">Type to convert it to.</param>
    /// <param name="result">Result of the conversion.</param>
    public static bool TryConvert(object instance, Type to, out object result) {
        // Order matters here: identity and assignability first, then 1D array element-wise
        // conversion, then GraphInputOutputDefinition unwrapping or wrapping, then converters,
        // temporal, enum, numeric text, IConvertible, bool text, constructor and implicit
        // operators. Moving a step changes which path wins when several apply.
        Type from = instance.GetType();

        if (from == to || to.IsAssignableFrom(from)) {
            result = instance;
            return true;
        }

        if (to.IsByRef && to.GetElementType().IsAssignableFrom(from)) {
            result = instance;
            return true;
        }

        // 1D array -> 1D array: element-wise convert
        // (float[] -> double[], int[] -> float[], etc.)
        if (to.IsArray && to.GetArrayRank() == 1) {
            // Only single-dimension arrays get element-wise handling; a multi-dimensional target
            // falls through to the generic steps.
            var toElem = to.GetElementType();
            if (toElem != null) {
                // Fast path: source is an Array
                if (instance is Array srcArr) {
                    var fromArrType = from; // already computed
                    var fromElem = fromArrType.GetElementType();

                    // If already same or assignable, just copy into destination element type
                    if (fromElem == toElem || toElem.IsAssignableFrom(fromElem)) {
                        // A new array is always created, even when element types already match, so
                        // the caller never shares the source array's storage.
                        var dstArr = Array.CreateInstance(toElem, srcArr.Length);
                        Array.Copy(srcArr, dstArr, srcArr.Length);
                        result = dstArr;
                        return true;
                    }

                    // Otherwise convert each element with this same TryConvert
                    var dst = Array.CreateInstance(toElem, srcArr.Length);
                    for (int i = 0; i < srcArr.Length; i++) {
                        var v = srcArr.GetValue(i);
                        if (v == null) {
                            // allow null for reference or nullable value types
                            if (toElem.IsValueType && Nullable.GetUnderlyingType(toElem) == null) {
                                result = null;
                                return false;
                            }
                            dst.SetValue(null, i);
                            continue;
                        }

                        if (!TryConvert(v, toElem, out var ev)) {
                            result = null;
                            return false;
                        }

                        dst.SetValue(ev, i);
                    }

                    result = dst;
                    return true;
                }

                // If 'to' is array but 'from' is a non-array collection (List<object> etc.)
                if (instance is IList list) {
                    // Non-array IList sources (for example List<object>) are converted element by
                    // element with the same null and failure rules as arrays.
                    var dst = Array.CreateInstance(toElem, list.Count);
                    for (int i = 0; i < list.Count; i++) {
                        var v = list[i];
                        if (v == null) {
                            if (toElem.IsValueType && Nullable.GetUnderlyingType(toElem) == null) {
                                result = null;
                                return false;
                            }
                            dst.SetValue(null, i);
                            continue;
                        }

                        if (!TryConvert(v, toElem, out var ev)) {
                            result = null;
                            return false;
                        }

                        dst.SetValue(ev, i);
                    }

                    result = dst;
                    return true;
                }
            }
        }

        // Handling GraphInputOutputDefinition
        if (from == typeof(GraphInputOutputDefinition) && to != typeof(GraphInputOutputDefinition)) {
            // Unwrapping replaces both the source type and the instance with the wrapped value, so
            // every later step converts the inner value rather than the definition object.
            GraphInputOutputDefinition gi = (instance as GraphInputOutputDefinition);

            from = gi.ValueType;
            instance = gi.Value;
        }
        // If the return value is GraphInputOutputDefinition type and it would be assignable properly.
        if (from != typeof(GraphInputOutputDefinition) && to == typeof(GraphInputOutputDefinition)) {
            // Any non-definition value is wrapped with a null name and its runtime type; this
            // always succeeds once reached, so the steps below never see a definition as the
            // target.
            var reassigned = new GraphInputOutputDefinition() {
                Name = null,
                Value = instance,
                ValueType = instance.GetType()
            };
            result = reassigned;
            return true;
        }

        // Temporal date conversions involve representational family shifts (DateTime/DateOnly are not interchangeable
        // through convert.ChangeType). Keep bidirectional interop explicit through seam aware handling.
        Type[] temporalFamily = new Type[] { typeof(System.DateTime), typeof(System.DateOnly) };
        // The component-model converter is consulted before the DateTime/DateOnly pair and before
        // the int-to-enum case, so a converter that claims the conversion takes precedence over
        // those explicit paths.
        if (TypeDescriptor.GetConverter(from).CanConvertTo(to)) {
            result = TypeDescriptor.GetConverter(from).ConvertTo(instance, to);
            return true;
        }
        if (temporalFamily.Contains(from) && temporalFamily.Contains(to)) {
            if (from == typeof(System.DateTime) && to == typeof(System.DateOnly)) {
                result = System.DateOnly.FromDateTime((System.DateTime)instance);
            }
            else {
                // This branch is reached for DateOnly to DateTime (the only other pair in the
                // family besides identity, which returned earlier); the result is midnight of that
                // day.
                result = ((System.DateOnly)instance).ToDateTime(new System.TimeOnly(0, 0));
            }
            return true;
        }
        if (from == typeof(int) && to.IsEnum) {
            result = Enum.ToObject(to, instance);
            return true;
        }
        if (from == typeof(string) && IsSolverexNumericalType(to)) {
            TypeConverter tc = TypeDescriptor.GetConverter(to);
            try {
                result = tc.ConvertFromString((string)instance);
                return true;
            }
            catch (Exception) {
                result = null;
                return false;
            }
        }
        // ChangeType failures (format, overflow, invalid cast) are turned into a false result
        // instead of throwing, so a later step such as the constructor path is not tried for
        // IConvertible pairs.
        if (instance is IConvertible && typeof(IConvertible).IsAssignableFrom(to)) {
            try {
                result = System.Convert.ChangeType(instance, to);
                return true;
            }
            catch {
                result = null;
                return false;
            }
        }
        // Only reached when the IConvertible step above did not apply to a string source;
        // bool.Parse throws on unrecognised text rather than returning false.
        if (from == typeof(string) && to == typeof(bool)) {
            result = bool.Parse((string)instance);
            return true;
        }

        #region Implicit/explicit conversion ~ Auto
        ConstructorInfo ci = to.GetConstructor(new[] { from });
        if (ci != null) {
            // A public constructor taking exactly the source type wins over implicit operators.
            result = ci?.Invoke(new[] { instance });
            return true;
        }
        // Null instances only reach here after the earlier steps; this call reports success with a
        // null result for reference or Nullable targets.
        if (TryImplicitConvertAncestoryRobust(instance, from, to, out result)) {
            return true;
        }
        #endregion

        result = null;
        return false;
    }
    // Much simpler one, just for direct implicit/explicit conversion
    public static object TrySimpleDirectImplicitConversion(System.Type from, System.Type to, object instance) {
        MethodInfo m_to = TypeHelper.GetMethod(to, "op_Implicit", new System.Type[] { from }, to); //if conversion supported by return type
        MethodInfo m_from = TypeHelper.GetMethod(from, "op_Implicit", new System.Type[] { from }, to); //if conversion supported by parameter type
        if (m_to != null) {
            return m_to.Invoke(null, new object[] { instance });
        }
        else if (m_from != null && m_from.ReturnType == to) {
            return m_from.Invoke(null, new object[] { instance });
        }
        // Returns the boolean false, not null, when no operator matches, so callers cannot tell
        // that result apart from a converted false value.
        return false;
    }
    /// <summary>
    /// Finds an implicit conversion method from `from` to `to` by scanning both type ancestries
    /// and all their static public methods, so it works even if the conversion is declared on a base type.
    /// </summary>
    public static bool TryImplicitConvertAncestoryRobust(object instance, System.Type from, System.Type to, out object result) {
        result = null;

        if (instance == null) {
            // Null converts to null for reference types and Nullable<T>, and fails for plain value
            // types.
            if (!to.IsValueType || Nullable.GetUnderlyingType(to) != null) {
                // conversion(null) = default/null
                return true;
            }

            return false;
        }

        // Scan conversions declared on the ancestry of 'from', then on the ancestry of 'to'
        var candidates = EnumerateAncestries(from, to)
            .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .Where(m => m.Name == "op_Implicit");

        foreach (var mi in candidates) {
            var ps = mi.GetParameters();
            if (ps.Length != 1) {
                continue;
            }

            var pType = ps[0].ParameterType;
            var rType = mi.ReturnType;

            // Param must accept `from` (covers conversions declared for a base type of the source)
            if (!pType.IsAssignableFrom(from)) {
                continue;
            }

            // Return must satisfy requested `to`
            if (!to.IsAssignableFrom(rType)) {
                continue;
            }

            result = mi.Invoke(null, new[] { instance });
            return true;
        }

        return false;
    }
    /// <summary>
    /// Attempts to parse a literal/ostensibly string into the targeted type.
    /// </summary>
    /// <returns>If the literal text is a literal for it the targeted type, it will return the text as-is. Otherwise, it will try to convert to it's corresponding type. Otherwise, the original type is returned.</returns>
    public static object ParseFromString(string text, System.Type targetType) {
        System.Type type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        string nonNullText = text ?? "";

        if(type == typeof(string)){
            return nonNullText;
        }
        // Blank text for a Nullable target gives null; for a non-nullable numeric target it falls
        // through, fails to parse and the text itself is returned.
        if (string.IsNullOrWhiteSpace(nonNullText) && Nullable.GetUnderlyingType(targetType) != null) {
            return null;
        }

        if (type == typeof(bool) && bool.TryParse(nonNullText, out bool ab)) {
            return ab;
        }

        if (type.IsEnum) {
            try {
                return Enum.Parse(type, nonNullText, ignoreCase: true);
            }
            catch {
                // An unknown enum name yields the enum's default (zero) value instead of an error.
                return TypeHelper.GetDefaultValueIncString(targetType);
            }
        }

        // Fallback: return the original text (if we can’t figure out any other conversion)
        try {
            // Numbers are parsed with the invariant culture, so "1.5" is read the same on every
            // machine; integer styles reject a decimal point, so "1.5" for int returns the text.
            if (type == typeof(byte)) {
                return byte.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(sbyte)) {
                return sbyte.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(short)) {
                return short.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(ushort)) {
                return ushort.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(int)) {
                return int.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(uint)) {
                return uint.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(long)) {
                return long.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(ulong)) {
                return ulong.Parse(nonNullText, NumberStyles.Integer, CultureInfo.InvariantCulture);
            }
            if (type == typeof(float)) {
                return float.Parse(nonNullText, CultureInfo.InvariantCulture);
            }
            if (type == typeof(double)) {
                return double.Parse(nonNullText, CultureInfo.InvariantCulture);
            }
            if (type == typeof(decimal)) {
                return decimal.Parse(nonNullText, CultureInfo.InvariantCulture);
            }
        } catch {}
        // Callers must expect a string back whenever parsing fails or the type is unsupported, not
        // a value of the target type.
        return nonNullText;
    }
    public static void TryParse(string value, out object result) {
        // Order decides the result: "1" becomes an int, not a double, and "true" a bool. These
        // calls use the current culture, unlike ParseFromString.
        if (int.TryParse(value, out int intResult)) { result = intResult; return; }
        if (bool.TryParse(value, out bool boolResult)) { result = boolResult; return; }
        if (double.TryParse(value, out double doubleResult)) { result = doubleResult; return; }
        if (DateTime.TryParse(value, out DateTime dateResult)) { result = dateResult; return; }
        result = value;
    }
    public static decimal ToDecimal(object value, Type valueType) {
        if (value == null) return 0m;
        // Null and unconvertible values both give 0, so a failure cannot be told apart from a real
        // zero.
        try { return Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        catch { return 0m; }
    }
    public static object FromDecimal(decimal source, Type targetType) {
        targetType = Nullable.GetUnderlyingType(targetType) ?? targetType;

        // Checked casts throw OverflowException when out of range, for example 300m to byte.
        if (targetType == typeof(byte)) return checked((byte)source);
        if (targetType == typeof(sbyte)) return checked((sbyte)source);
        if (targetType == typeof(short)) return checked((short)source);
        if (targetType == typeof(ushort)) return checked((ushort)source);
        if (targetType == typeof(int)) return checked((int)source);
        if (targetType == typeof(uint)) return checked((uint)source);
        if (targetType == typeof(long)) return checked((long)source);
        if (targetType == typeof(ulong)) return checked((ulong)source);
        // Decimal to float or double never overflows, since decimal's range is far smaller, so
        // checked has no effect on these two.
        if (targetType == typeof(float)) return checked((float)source);
        if (targetType == typeof(double)) return checked((double)source);
        if (targetType == typeof(decimal)) return source;

        // Non-numeric targets get the decimal back unchanged rather than an error.
        return source; // fallback
    }
    /// <summary>
    /// Get the corresponding default (zero) value for this value type,
    /// or null if it's a reference type. For Nullable<T> the default of T is produced.
    /// </summary>
    public static object GetDefaultValueExString(System.Type type) {
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (!underlying.IsValueType)
            return null!;

        // Value types (and Nullable<T> via its underlying type) produce their zero value, for
        // example 0 for int? rather than null.
        return Activator.CreateInstance(underlying);
    }
    /// <summary>
    /// Get the corresponding default (zero) value for this value type, or ""/string.Empty if it's a string, else null if it's a reference type.
    /// For Nullable<T> the default of T is produced.
    /// </summary>
    public static object GetDefaultValueIncString(this System.Type type) {
        Type underlying = Nullable.GetUnderlyingType(type) ?? type;
        if (underlying.IsValueType)
            return Activator.CreateInstance(underlying);

        if (underlying == typeof(string))
            return string.Empty;

        return null!;
    }
    /// <summary>
    /// "All" implicit conversions to `targetType` from across
    /// all Base Types, all loaded Assemblies.
    /// </summary>
    public static IEnumerable<MethodInfo> GetAllImplicitConversionsTo(System.Type targetType) {
        foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) {
            // Assemblies whose types fail to load contribute only the types that loaded, or none,
            // instead of throwing.
            foreach (System.Type? typeFromAssembly in GetTypesSafely(asm)) {
                foreach (MethodInfo? mi in typeFromAssembly.GetMethods(BindingFlags.Public | BindingFlags.Static)) {
                    // Check if implicit operator
                    var isImplicit = mi.IsSpecialName && mi.Name == "op_Implicit";

                    // The return type must be exactly `targetType`:
                    var returnsTarget = mi.ReturnType == targetType;

                    // The single parameter type can be anything, but not necessarily typed as `targetType`:
                    var parameters = mi.GetParameters();
                    var hasSingleParam = parameters.Length == 1;

                    if (isImplicit && returnsTarget && hasSingleParam) {
                        yield return mi;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Implicit conversions to `targetType` declared on `targetType` itself.
    /// </summary>
    public static IEnumerable<MethodInfo> GetImplicitConversionsTo(System.Type targetType) {
        return targetType
               .GetMethods(BindingFlags.Public | BindingFlags.Static)
               .Where(mi =>
                         // 1) It's an implicit conversion operator
                         mi.IsSpecialName &&
                         mi.Name == "op_Implicit" &&

                         // 2) Its *return* type is exactly `targetType`
                         mi.ReturnType == targetType &&

                         // 3) Exactly one parameter (the source type)
                         mi.GetParameters().Length == 1);
    }
    public static System.Type? GetElementTypeForIList(Type listType) {
        if (listType.IsArray)
            return listType.GetElementType();

        // IList<T>
        var ilist = listType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IList<>));
        if (ilist != null)
            return ilist.GetGenericArguments()[0];

        // Fallback: IEnumerable<T>
        var enumerable = listType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        if (enumerable != null)
            return enumerable.GetGenericArguments()[0];

        return null;
    }
    public static Type GetEnumerableElementType(Type sequenceType) {
        // Arrays: T[] -> T
        if (sequenceType.IsArray)
            return sequenceType.GetElementType()!;

        // Direct generic IEnumerable<T> or generic sequence type List<T>, IReadOnlyList<T>, etc.:
        if (sequenceType.IsGenericType) {
            var gtd = sequenceType.GetGenericTypeDefinition();
            var args = sequenceType.GetGenericArguments();

            // Any single-argument generic returns its argument even if it is not a sequence, so
            // Nullable<int> gives int.
            if (args.Length == 1) {
                // If it's IEnumerable<T> itself, or it implements IEnumerable<T>,
                // the first generic argument is the element type.
                // e.g. List<string> -> args == { string }
                return args[0];
            }
        }

        // Non-generic sequence types (e.g. IEnumerable), or interfaces where no generic overload is found:
        var iface = sequenceType.GetInterfaces()
                                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        if (iface != null)
            return iface.GetGenericArguments()[0];

        // If all else fails, fall back to object.
        return typeof(object);
    }

    /// Dictionary for built-in type names to .NET Type values
    public readonly static Dictionary<string, Type> BuiltinTypeAliases = new Dictionary<string, Type>(StringComparer.Ordinal) {
        // "Primitive" .NET/C# core types (System.*) // 
        { "bool", typeof(bool) },
        { "byte", typeof(byte) },
        { "sbyte", typeof(sbyte) },
        { "char", typeof(char) },
        { "decimal", typeof(decimal) },
        { "double", typeof(double) },
        { "float", typeof(float) },
        { "int", typeof(int) },
        { "uint", typeof(uint) },
        { "nint", typeof(nint) },
        { "nuint", typeof(nuint) },
        { "long", typeof(long) },
        { "ulong", typeof(ulong) },
        { "short", typeof(short) },
        { "ushort", typeof(ushort) },
        { "object", typeof(object) },
        { "string", typeof(string) },
        { "dynamic", typeof(object) },
        { "void", typeof(void) },
    };
    /// <summary>
    /// Returns type display name (builtin types are represented by keywords).
    /// </summary>
    public static string GetDisplayTypeName(Type type) {
        if (type == null)
            throw new System.ArgumentNullException(nameof(type));

        // Is there any simple type alias
        foreach (KeyValuePair<string, Type> keyValuePair in TypeHelper.BuiltinTypeAliases) {
            // "dynamic" also maps to object and is skipped so object displays as "object".
            if (keyValuePair.Value == type && keyValuePair.Key != "dynamic") {
                return keyValuePair.Key;
            }
        }

        // Otherwise, get the type name
        return type.Name;
    }
    public static bool IsGenericArrayLike(Type type, out Type elementType) {
        // Covers: T[] (array)
        if (type.IsArray) {
            elementType = type.GetElementType();
            return true;
        }

        // Covers: IEnumerable<T>, IReadOnlyList<T>, IList<T>, ICollection<T>,
        // List<T>, HashSet<T>, custom IEnumerable<T> implementations, etc.
        Type iface =
            type.GetInterfaces()
                .Concat(new[] { type })
                .FirstOrDefault(t =>
                    t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));

        if (iface != null) {
            elementType = iface.GetGenericArguments()[0];
            return true;
        }

        elementType = null;
        return false;
    }
    public static MethodInfo GetMethod(this System.Type type, string name, System.Type[] inputTypes, System.Type outputType, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static) {
        return type.GetMethods(bindingFlags)
            .Where(m => m.Name == name && m.ReturnType == outputType)
            .Where(m => {
                var parameters = m.GetParameters();
                if (parameters.Length != inputTypes.Length)
                    return false;
                for (int i = 0; i < parameters.Length; i++) {
                    if (parameters[i].ParameterType != inputTypes[i])
                        return false;
                }
                return true;
            })
            .SingleOrDefault();
    }
    internal static IEnumerable<System.Type> EnumerateAncestries(System.Type from, System.Type to) {
        var seen = new HashSet<System.Type>();

        // 1. Walk all ancestors of the source type
        foreach (var t in EnumerateAncestry(from))
            if (seen.Add(t))
                yield return t;

        // 2. Then walk all ancestors of the destination type
        foreach (var t in EnumerateAncestry(to))
            if (seen.Add(t))
                yield return t;
    }
    // Walk the type and all of its base types.
    internal static IEnumerable<System.Type> EnumerateAncestry(System.Type type) {
        {
            System.Type? t = type;
            while (t != null) {
                yield return t;
                t = t.BaseType;
            }
        }
    }
}
