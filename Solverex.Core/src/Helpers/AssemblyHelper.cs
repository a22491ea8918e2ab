using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Solverex.Core.Helpers
{
    /// <summary>
    /// Uor (unified open record)
    /// </summary>
    public static class AssemblyHelper
    {
        public static Version CallingAssemblyVersion
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get =>
                Assembly.GetCallingAssembly().GetName().Version;
        }

        public static void GetAssemblyVersions(Assembly assembly, out string assemblyVersion, out string fileVersion, out string productVersion)
        {
            assemblyVersion = assembly.GetName().Version.ToString();
            // FileVersionInfo gives null for FileVersion and ProductVersion when the file carries
            // no version resource.
            fileVersion = FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            productVersion = FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion;
        }

        /// <summary>
        /// Loads as object instances, ordered by type full name (ordinal comparison).
        /// </summary>
        /// <typeparam name="TType">Desired type</typeparam>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static IReadOnlyList<TType> GetInterfaces<TType>(Assembly assembly) where TType : class
        {
            List<TType> results = new List<TType>();
            // Only public parameterless constructors are found, so matching types without one are
            // skipped rather than failing in CreateInstance. Ordinal ordering by full name keeps
            // the result order stable across runs. Each call creates new instances.
            results.AddRange(assembly.GetTypes()
              .Where(candidate => typeof(TType).IsAssignableFrom(candidate) && !candidate.IsAbstract && !candidate.IsInterface && candidate.GetConstructor(Type.EmptyTypes) != null) // This comparison is needed to enforce class of instantiable type.
              .OrderBy(candidate => candidate.FullName, StringComparer.Ordinal)
              .Select(candidate => (TType)Activator.CreateInstance(candidate)));
            return results.AsReadOnly();
        }
    }
}
