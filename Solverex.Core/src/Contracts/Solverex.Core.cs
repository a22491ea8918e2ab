/*
 * Holds process-wide program arguments in a settable static property, and declares an immutable
 * record that describes a function by name, description and arrays of input data.
 */
using System;
using System.Runtime.CompilerServices;

namespace Solverex.Core.Contracts
{
    public static class SolverexProgramArguments
    {
        /// <summary>
        /// Starts as an empty array rather than null, so code can read or enumerate it before any
        /// arguments are assigned.
        /// </summary>
        public static string[] Current { get; set; } = Array.Empty<string>();
    }

    public record SimpleFunctionDefinition(string FunctionName,
                                   string FunctionDescription,
                                   Type[] InputTypes,
                                   string[] InputNames,
                                   object[] DefaultInputValues,
                                   bool[] InputHasDefaultValues = null);
}
