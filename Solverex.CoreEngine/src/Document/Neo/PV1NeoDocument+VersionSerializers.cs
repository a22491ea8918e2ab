using Solverex.Abstraction;
using DiOS.Contracts.DiDS.Structures;
using System.Text.RegularExpressions;
using YamlDotNet.Serialization;

namespace Solverex.CoreEngine.Document.Neo;

public sealed partial class PV1NeoDocument
{
    /// <summary>
    /// Reads a graph's serialized metadata. Metadata that names a field this build's format doesn't have
    /// fails with an explanation naming the file's and this build's format versions, not with a parse error.
    /// </summary>
    public static GraphMetadata ReadGraphMetadata(string yaml, string fileVersion)
    {
        try
        {
            return StrictYAMLDeserializer.Deserialize<GraphMetadata>(yaml) ?? new GraphMetadata();
        }
        catch (YamlDotNet.Core.YamlException exception)
        {
            string? _UnknownKey = null;
            for (Exception? _Node = exception; _Node is not null && _UnknownKey is null; _Node = _Node.InnerException)
            {
                var _KeyMatch = Regex.Match(_Node.Message, @"Property '([^']+)' not found");
                if (_KeyMatch.Success)
                {
                    _UnknownKey = _KeyMatch.Groups[1].Value;
                }
            }
            if (_UnknownKey is null)
            {
                throw new InvalidOperationException(
                    $"The graph metadata could not be read (file written as {DescribeShortVersion(fileVersion)}; " +
                    $"this build reads {DescribeShortVersion(CurrentNeoDOMFileFormatVersionID)}): {exception.Message}", exception);
            }
            throw new InvalidOperationException(DescribeUnknownMetadataKey(_UnknownKey, fileVersion), exception);
        }
    }

    /// <summary>
    /// The explanation for a graph-metadata key this build's format doesn't know.
    /// </summary>
    public static string DescribeUnknownMetadataKey(string key, string fileVersion)
    {
        return $"'{key}' is not a field of this format (file written as {DescribeShortVersion(fileVersion)}; " +
            $"this build reads {DescribeShortVersion(CurrentNeoDOMFileFormatVersionID)}) - regenerate the file with the build that will open it.";
    }
}
