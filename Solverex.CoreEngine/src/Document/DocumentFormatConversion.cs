/*
 * Declares an empty static class with no members, so it holds no state or behavior.
 */
using System.Runtime.CompilerServices;
using Solverex.Core.Helpers;
using Solverex.CoreEngine.Document.AbstractStandard;
using Solverex.CoreEngine.Document.Neo;

namespace Solverex.CoreEngine.Document;

public static class DocumentFormatConversion
{
}
