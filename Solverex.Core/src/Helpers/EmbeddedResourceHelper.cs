using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Solverex.Core.Helpers
{
    /// <summary>
    /// Uor (unified open record)
    /// Reads binary resource through embedded resource (file is contained within DLL file's manifest)
    /// Resource itself is not elsewhere contained within the assembly.
    /// </summary>
    public static class EmbeddedResourceHelper
    {
        /// <summary>
        /// Uor (unified open record)
        /// Only works where resource is embedded within the DLL file (which itself is called by this function).
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream ReadBinaryResourceStrict(string path)
        {
            // NoInlining on this method keeps GetCallingAssembly pointing at the caller's
            // assembly. The path must equal a manifest resource name exactly, including case;
            // otherwise ArgumentException is thrown.
            Assembly assembly = Assembly.GetCallingAssembly();
            if (!assembly.GetManifestResourceNames().Any(str => str == path))
                throw new ArgumentException($"Specified resource doesn't exist in assembly {assembly.GetName()}.");
            // The caller owns the returned stream and must dispose it.
            return assembly.GetManifestResourceStream(path);
        }

        /// <summary>
        /// Uor (unified open record)
        /// Read from calling assembly, not from the calling function's referenced data.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Stream ReadBinaryResource(string name, string searchPrefix = "Solverex")
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            string resolvedName = name;
            // A name that starts with the prefix is taken as the full resource name. Any other
            // name is matched by suffix, so "logo.png" finds "Solverex.Assets.logo.png", and Single
            // throws when no name or more than one name ends with it.
            if (!name.StartsWith(searchPrefix))
            {
                resolvedName = assembly.GetManifestResourceNames().Single(str => str.EndsWith(name));
            }
            return assembly.GetManifestResourceStream(resolvedName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetBinaryResourceAsBytesStrict(string path)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            if (!assembly.GetManifestResourceNames().Any(str => str == path))
                throw new ArgumentException($"Specified resource doesn't exist in assembly {assembly.GetName()}.");

            // The existence check above guarantees a non-null stream here.
            using (Stream stream = assembly.GetManifestResourceStream(path))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Defaults to add Solverex to the name filter.
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static byte[] GetBinaryResourceBytes(string name, string searchPrefix = "Solverex")
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            string resolvedName = name;
            // Same name resolution as ReadBinaryResource.
            if (!name.StartsWith(searchPrefix))
            {
                resolvedName = assembly.GetManifestResourceNames().Single(str => str.EndsWith(name));
            }
            using (Stream stream = assembly.GetManifestResourceStream(resolvedName))
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Only works where resource is embedded within the DLL file (which itself is called by this function).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTextResourceStrict(string path)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            if (!assembly.GetManifestResourceNames().Any(str => str == path))
            {
                // Lists every resource name in the message so the correct full name can be copied
                // from the error.
                string[] callingAssemblyNames = assembly.GetManifestResourceNames();
                throw new ArgumentException($"Specified resource `{path}` doesn't exist in assembly {assembly.GetName()}.\nAvailable:\n  {string.Join("\n  ", callingAssemblyNames)}");
            }

            // StreamReader decodes as UTF-8 unless a byte order mark says otherwise.
            using (Stream stream = assembly.GetManifestResourceStream(path))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Only works where resource is embedded within the DLL file (which itself is called by this function).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string TryGetTextResourceStrict(string path)
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            if (!assembly.GetManifestResourceNames().Any(str => str == path))
            {
                // A missing resource gives null here instead of an exception.
                return null;
            }

            using (Stream stream = assembly.GetManifestResourceStream(path))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Read from calling assembly, not from the calling function's referenced data.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTextResource(string name, string searchPrefix = "Solverex")
        {
            Assembly assembly = Assembly.GetCallingAssembly();
            string resolvedName = name;
            if (!name.StartsWith(searchPrefix))
            {
                resolvedName = assembly.GetManifestResourceNames().Single(str => str.EndsWith(name));
            }
            using (Stream stream = assembly.GetManifestResourceStream(resolvedName))
            {
                // A prefixed name is not checked against the manifest, and a name that does not
                // exist yields a null stream, which is reported here.
                if (stream == null) throw new ArgumentException("Cannot read " + name);
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<(string resourcePath, Stream resourceAsBytes)> EnumerateResources(string wildcard)
        {
            // The argument check and GetCallingAssembly run at call time because this method is
            // not an iterator; inside the lazy iterator both would be delayed until the first
            // MoveNext.
            ArgumentException.ThrowIfNullOrWhiteSpace(wildcard);
            return EnumerateResources(Assembly.GetCallingAssembly(), wildcard);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<(string resourcePath, byte[] resourceAsBytes)> EnumerateResourcesBytes(string wildcard)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(wildcard);
            return EnumerateResourcesBytes(Assembly.GetCallingAssembly(), wildcard);
        }

        private static IEnumerable<(string resourcePath, byte[] resourceAsBytes)> EnumerateResourcesBytes(Assembly assembly, string wildcard)
        {
            // Convert wildcard to regex
            string pattern = "^" + Regex.Escape(wildcard)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";

            // Only * and ? act as wildcards, and the match covers the whole name with case
            // sensitivity; "Solverex.Icons.*.png" becomes "^Solverex\.Icons\..*\.png$".
            foreach (var path in assembly.GetManifestResourceNames()
                         .Where(path => Regex.IsMatch(path, pattern, RegexOptions.CultureInvariant)))
            {
                // Each resource is read fully and its stream disposed before the entry is yielded,
                // so only the current resource is held in memory.
                using var stream = assembly.GetManifestResourceStream(path)
                                   ?? throw new InvalidOperationException(
                                       $"Cannot read resource `{path}` from assembly {assembly.GetName()}.");
                using MemoryStream ms = new MemoryStream();
                stream.CopyTo(ms);

                yield return (path, ms.ToArray());
            }
        }

        private static IEnumerable<(string resourcePath, Stream resourceAsStream)> EnumerateResources(Assembly assembly,
            string wildcard)
        {
            // Convert wildcard to regex
            string pattern = "^" + Regex.Escape(wildcard)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";

            foreach (var path in assembly.GetManifestResourceNames()
                         .Where(path => Regex.IsMatch(path, pattern, RegexOptions.CultureInvariant)))
            {
                Stream stream = assembly.GetManifestResourceStream(path)
                                ?? throw new InvalidOperationException($"Cannot read resource `{path}` from assembly {assembly.GetName()}.");
                // Streams are yielded open, and the consumer must dispose each one it receives.
                yield return (path, stream);
            }
        }
    }
}
