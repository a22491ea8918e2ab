/*
 * Static forwarders to System.Object members. Methods that call through an instance throw
 * ArgumentNullException on a null target first, while Equals and ReferenceEquals accept nulls as
 * object's static versions do.
 */
using System.Runtime.CompilerServices;
using System;
using System.Reflection;

namespace Solverex.Base.Types
{
    /// <summary>
    /// Provides fully-qualified routines for <see cref="object"/>.
    /// </summary>
    public static class ObjectRoutines
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool Equals(object objA, object objB)
        {
            // Returns true when both are null, false when only one is, and otherwise defers to
            // objA's Equals override.
            return object.Equals(objA, objB);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool ReferenceEquals(object objA, object objB)
        {
            return object.ReferenceEquals(objA, objB);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool LogicalEquals(object target, object obj)
        {
            // Unlike Equals above, a null target throws here instead of being compared; obj may
            // still be null and goes to the target's override.
            ArgumentNullException.ThrowIfNull(target);
            return target.Equals(obj);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static int GetHashCode(object target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return target.GetHashCode();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Type GetType(object target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return target.GetType();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string ToString(object target)
        {
            ArgumentNullException.ThrowIfNull(target);
            return target.ToString();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object MemberwiseClone(object target)
        {
            ArgumentNullException.ThrowIfNull(target);
            // MemberwiseClone is protected, so reflection with NonPublic and Instance flags finds
            // it on every call; the result is a shallow copy of target.
            return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, null);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static object Create()
        {
            return new object();
        }
    }
}
