namespace Solverex.CoreEngine.Document.Neo;

public sealed partial class PV1NeoDocument
{
    public static void RefuseOlderVersion(string fileFormatVersionString)
    {
        // Any format version other than the current one is refused with an explanation.
        if (string.Equals(fileFormatVersionString, CurrentNeoDOMFileFormatVersionID, StringComparison.Ordinal))
        {
            return;
        }
        throw new InvalidOperationException(DescribeOlderVersionRefusal(fileFormatVersionString));
    }

    /// <summary>
    /// The user-facing explanation of an out-of-date file format - one sentence, naming the document's
    /// format version and the one this build reads.
    /// </summary>
    public static string DescribeOlderVersionRefusal(string fileFormatVersionString)
    {
        return $"This file was written by an older build of Solverex (format {DescribeShortVersion(fileFormatVersionString)}; " +
            $"this build reads {DescribeShortVersion(CurrentNeoDOMFileFormatVersionID)}) - regenerate it with the build that will open it.";
    }

    /// <summary>
    /// The short form of a format version string ("v1.6" out of "Solverex Neo DOM (Binary) v1.6").
    /// </summary>
    public static string DescribeShortVersion(string fullVersionString)
    {
        var _SeparatorIndex = fullVersionString.LastIndexOf(' ');
        return _SeparatorIndex >= 0 ? fullVersionString[(_SeparatorIndex + 1)..] : fullVersionString;
    }
}
