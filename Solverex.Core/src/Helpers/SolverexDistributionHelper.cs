/*
 * Finds where assemblies live on disk and builds paths under this library's own folder.
 * CallingAssemblyDirectory and CoreEngineAssemblyDirectory both unescape an assembly's CodeBase
 * URI to a path, pass it through the Godot correction, and take its directory. The distribution
 * root properties chain to CoreEngineAssemblyDirectory, so every path helper is rooted at the
 * folder of the assembly this code is compiled into, not the caller's.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Solverex.Core.Helpers
{
    /// <summary>
    /// Uor (unified open record)
    /// </summary>
    public static class SolverexDistributionHelper
    {
        public const string DistributionUtilityBinFolder = "Utilities";

        public static string ParcelNExTDistributionRuntimeDirectory => InterpreterAssemblyDirectory;

        public static string InterpreterAssemblyDirectory => CoreEngineAssemblyDirectory;

        public static string CallingAssemblyDirectory
        {
            // NoInlining keeps this getter as its own frame, so GetCallingAssembly reports the
            // code that read the property.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Assembly callingAssembly = Assembly.GetCallingAssembly();
                // Unescaping turns URI escapes back into characters, so "%20" in a folder name
                // becomes a space.
                var assemblyCodeBaseResolvedPath = Uri.UnescapeDataString(new UriBuilder(callingAssembly.CodeBase).Path);
                assemblyCodeBaseResolvedPath = FixPotentialIssueWithGodotContextAssemblyCodeBase(callingAssembly, assemblyCodeBaseResolvedPath);
                return Path.GetDirectoryName(assemblyCodeBaseResolvedPath);
            }
        }

        public static string CoreEngineAssemblyDirectory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                var assemblyCodeBaseResolvedPath = Uri.UnescapeDataString(new UriBuilder(executingAssembly.CodeBase).Path);
                assemblyCodeBaseResolvedPath = FixPotentialIssueWithGodotContextAssemblyCodeBase(executingAssembly, assemblyCodeBaseResolvedPath);
                return Path.GetDirectoryName(assemblyCodeBaseResolvedPath);
            }
        }

        public static string FixPotentialIssueWithGodotContextAssemblyCodeBase(Assembly assembly, string codeBaseResolvedPath)
        {
            // When the resolved path names the core runtime library rather than the assembly
            // itself, it is rebuilt from the application base directory. An assembly named
            // Solverex.Core becomes "<base>/Solverex.Core.dll", so the caller's GetDirectoryName
            // yields the base directory.
            if (codeBaseResolvedPath.Contains("System.Private.CoreLib.dll"))
            {
                // When Godot JITing and load error is seen, look at the actual folder, as it contains referenceable context; such as types and assemblies.
                // This case is seen when dotnet (Godot jit) compiles code and loads error out (ex. type not in assembly error), where Godot then look at the reference assembly to resolve the type missing issue.
                string assemblyCompilationOutputName = assembly.GetName().Name;
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyCompilationOutputName + ".dll");
            }
            else
            {
                return codeBaseResolvedPath;
            }
        }

        /// <summary>
        /// Returns null when the folder is absent, whereas the Get methods below build the path
        /// without checking that it exists.
        /// </summary>
        public static string TryGetFolderInDistribution(string folderName)
        {
            string folder = Path.Combine(ParcelNExTDistributionRuntimeDirectory, folderName);
            if (Directory.Exists(folder)) return folder;
            else return null;
        }

        public static string GetFolderInDistribution(string folder)
        {
            return Path.Combine(ParcelNExTDistributionRuntimeDirectory, folder);
        }

        public static string GetFolderInDistribution(string folder, string subfolder)
        {
            return Path.Combine(ParcelNExTDistributionRuntimeDirectory, folder, subfolder);
        }

        /// <summary>
        /// Path.Combine drops earlier segments when a later one is rooted, so an absolute path
        /// argument bypasses the distribution root.
        /// </summary>
        public static string GetPathInDistribution(string path)
        {
            return Path.Combine(ParcelNExTDistributionRuntimeDirectory, path);
        }

        public static string GetPathInDistribution(string subfolder, string path)
        {
            return Path.Combine(ParcelNExTDistributionRuntimeDirectory, subfolder, path);
        }

        public static string GetPathInDistribution(string folder, string subfolder, string path)
        {
            return Path.Combine(ParcelNExTDistributionRuntimeDirectory, folder, subfolder, path);
        }
    }
}
