using System;
using System.Reflection;
using System.Linq;

namespace Solverex.CoreEngine.Helpers
{
    /// <summary>
    /// Provides compatibility for accessing class properties in a context or method.
    /// </summary>
    public static class ReflectionHelper
    {
        public static object? SafeGet(object? obj, PropertyInfo p)
        {
            try
            {
                // Any failure returns null, including an exception from the getter itself or a
                // missing index argument, so null cannot be told apart from a real null value.
                return p.GetValue(obj);
            }
            catch
            {
                return null; // Handles index props, private setters, etc.
            }
        }

        public static void SafeSet(object obj, PropertyInfo p, object? value)
        {
            try
            {
                // A failed write is dropped silently, and the caller gets no sign that the value
                // was not stored.
                p.SetValue(obj, value);
            }
            catch
            {
                // Ignore invalid writes
            }
        }

        public static object? SafeGet(object target, MemberInfo member)
        {
            try
            {
                if (member is PropertyInfo prop)
                    return SafeGet(target, prop);

                if (member is FieldInfo field)
                    return field.GetValue(target);
            }
            catch { }

            // Methods, events and other member kinds read as null.
            return null;
        }

        public static void SafeSet(object target, MemberInfo member, object? value)
        {
            try
            {
                if (member is PropertyInfo prop)
                {
                    SafeSet(target, prop, value);
                    return;
                }

                if (member is FieldInfo field)
                {
                    // skip readonly / literal fields
                    if (!field.IsInitOnly && !field.IsLiteral)
                        field.SetValue(target, value);
                }
            }
            catch { }
        }

        public static bool CanReadWrite(MemberInfo member)
        {
            // CanWrite also counts a private setter, so such a property reports true here.
            if (member is PropertyInfo p)
                return p.CanRead && p.CanWrite;

            if (member is FieldInfo f)
                return !f.IsInitOnly && !f.IsLiteral; // only mutable fields

            return false;
        }

        public static Type? GetMemberType(MemberInfo member)
        {
            if (member is PropertyInfo p) return p.PropertyType;
            if (member is FieldInfo f) return f.FieldType;
            // Members other than properties and fields give typeof(object), so this never returns
            // null.
            return typeof(object);
        }

        /// <summary>
        /// Gets the property info from a method that is a getter or setter of a property.
        /// </summary>
        /// <param name="method">The method to check.</param>
        /// <returns>The PropertyInfo if the method is a getter/setter, null otherwise.</returns>
        public static PropertyInfo? GetPropertyFromAccessor(this MethodInfo method)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));

            var declaringType = method.DeclaringType;
            // A method with no declaring type, such as a module-level method, has no property.
            if (declaringType == null)
                return null;

            // The search also covers inherited non-private instance properties, and the first
            // property with a matching accessor wins.
            return declaringType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(p => p.GetMethod == method || p.SetMethod == method);
        }

        /// <summary>
        /// Gets the getter and setter methods of a property by name.
        /// </summary>
        /// <param name="type">The type to search in.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>A tuple containing (getter, setter) MethodInfo. Null values indicate missing accessors.</returns>
        public static (MethodInfo? getter, MethodInfo? setter) GetPropertyAccessors(Type type, string propertyName)
        {
            // GetProperty throws AmbiguousMatchException when several properties share the name,
            // such as overloaded indexers or a member hidden with new; the name match is
            // case-sensitive.
            var property = type.GetProperty(propertyName, 
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            
            if (property == null)
                return (null, null);

            // Private accessors are included, and an accessor the property lacks comes back as
            // null.
            return (property.GetGetMethod(nonPublic: true), property.GetSetMethod(nonPublic: true));
        }

        /// <summary>
        /// Gets the getter method of a property by name.
        /// </summary>
        /// <param name="type">The type to search in.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The getter MethodInfo or null if not found.</returns>
        public static MethodInfo? GetPropertyGetter(Type type, string propertyName)
        {
            var property = type.GetProperty(propertyName, 
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            
            return property?.GetGetMethod(nonPublic: true);
        }

        /// <summary>
        /// Gets the setter method of a property by name.
        /// </summary>
        /// <param name="type">The type to search in.</param>
        /// <param name="propertyName">The name of the property.</param>
        /// <returns>The setter MethodInfo or null if not found.</returns>
        public static MethodInfo? GetPropertySetter(Type type, string propertyName)
        {
            var property = type.GetProperty(propertyName, 
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            
            return property?.GetSetMethod(nonPublic: true);
        }
    }
}
