/*
 * Tests a set of small core helpers, one topic per test. The topics are command-line splitting, a
 * dictionary kept in both directions, JSON output of SimplexString, the older CSV parser, and
 * typed environment variables. They also cover embedded resource lookup, paths inside the
 * distribution folder, and creating interface implementations by reflection. The nested marker
 * types at the end are fixtures for AssemblyHelper.GetInterfaces, found by scanning this test
 * assembly.
 */
using Solverex.Core.Helpers;
using Solverex.Core.Primitives;
using Solverex.Core.StringProcessing;

namespace Solverex.Tests.CoreHelpers;

public class CoreHelperTests
{
    [Fact]
    public void CommandLineSplitsOnSpacesAndKeepsQuotedTextAndEscapes()
    {
        // Traced: outer spaces are dropped, and "two words" stays one argument. Inside single
        // quotes a doubled quote gives it's, and "" yields an empty argument. Backslashes in the
        // path stay literal, while inside double quotes \t and \n become a tab and a newline.
        // Outside quotes, \" is a literal quote.
        var args = CliArgumentParser.ParseArguments(@"  run ""two words"" 'it''s' """" C:\dir\file ""tab\tnew\nline"" \""bare  ");

        Assert.Equal(["run", "two words", "it's", "", @"C:\dir\file", "tab\tnew\nline", "\"bare"], args);
    }

    [Theory]
    [InlineData("a \"open")]
    [InlineData("'also open")]
    public void CommandLineRefusesAnUnmatchedQuote(string raw)
    {
        Assert.Throws<FormatException>(() => CliArgumentParser.ParseArguments(raw));
    }

    [Fact]
    public void TwoWayDictionaryKeepsBothDirectionsPaired()
    {
        var map = new TwoWayDictionaryRobust<string, int> { { "a", 1 }, { "b", 2 } };

        // Setting "a" to 3 frees 1 on the reverse side, and setting Reverse[2] to "c" replaces "b"
        // as the key for 2.
        map["a"] = 3;
        map.Reverse[2] = "c";

        Assert.Equal(3, map.Forward["a"]);
        Assert.Equal("c", map[2]);
        Assert.False(map.ContainsKey(1));
        Assert.False(map.ContainsKey("b"));
        // Pairing a value already held by another key throws, whether through the indexer or Add,
        // and so does reusing a key already held by another value.
        Assert.Throws<ArgumentException>(() => map["a"] = 2);
        Assert.Throws<ArgumentException>(() => map.Add("d", 3));
        Assert.Throws<ArgumentException>(() => map.Reverse[3] = "c");
        Assert.True(map.Remove(2));
        Assert.False(map.ContainsKey("c"));
        // Enumeration yields the forward key-value pairs.
        Assert.Equal([new KeyValuePair<string, int>("a", 3)], map);
    }

    [Fact]
    public void SimplexStringWritesOneValueOrAnArrayAsJson()
    {
        // One value with false becomes a JSON string with escaped quotes. True forces an array
        // even for one value, and several values always give an array. ToString yields the JSON
        // form as well.
        Assert.Equal("\"say \\\"hi\\\"\"", new SimplexString(false, "say \"hi\"").ToJSONString());
        Assert.Equal("[\"a\"]", new SimplexString(true, "a").ToJSONString());
        Assert.Equal("[\"a\", \"b\"]", new SimplexString(false, "a", "b").ToString());
    }

    [Fact]
    public void LegacyCsvParsingSplitsLinesAndQuotedFields()
    {
        // ParseSimple ends lines on both CRLF and LF, skips the blank line, and trimEntries
        // removes the space before z.
        var rows = CSVHelper.ParseSimple("h1,h2\r\n\"x,y\", z \n\n1,2\n", true, out var headers, trimEntries: true);

        Assert.Equal(["h1", "h2"], headers);
        Assert.Equal(new[] { new[] { "x,y", "z" }, new[] { "1", "2" } }, rows);
        // Input holding only a space and a line break, with a header requested, is refused.
        Assert.Throws<ArgumentException>(() => CSVHelper.ParseSimple(" \n", true, out _, false));
    }

    [Fact]
    public void EnvironmentValuesConvertWithAliasesAndDefaults()
    {
        // A unique name per run keeps this variable apart from the real environment, and finally
        // clears it however the test ends.
        var name = "SOLVEREX_TEST_" + Guid.NewGuid().ToString("N");
        try
        {
            Environment.SetEnvironmentVariable(name, "yes");
            // "yes" converts to true for bool.
            Assert.True(EnvironmentVariableManager.GetVariable<bool>(name));
            Environment.SetEnvironmentVariable(name, "1.5");
            Assert.Equal(1.5, EnvironmentVariableManager.TryGetVariable<double>(name));
            // An unset variable yields the given default instead.
            Assert.Equal(DayOfWeek.Friday, EnvironmentVariableManager.TryGetVariable(name + "_unset", DayOfWeek.Friday));
            // "1.5" cannot convert to int, so GetVariable throws with the conversion failure kept
            // as the inner exception.
            var failure = Assert.Throws<InvalidOperationException>(() => EnvironmentVariableManager.GetVariable<int>(name));
            Assert.NotNull(failure.InnerException);
            Environment.SetEnvironmentVariable(name, null);
            // Once cleared, TryGetVariable returns null, while GetVariable throws, even for
            // string.
            Assert.Null(EnvironmentVariableManager.TryGetVariable<int>(name));
            Assert.Throws<InvalidOperationException>(() => EnvironmentVariableManager.GetVariable<string>(name));
        }
        finally
        {
            Environment.SetEnvironmentVariable(name, null);
        }
    }

    [Fact]
    public void EmbeddedResourcesAreFoundByExactNameSuffixOrWildcard()
    {
        // Strict lookup needs the full manifest name and is case-sensitive, so lowercase "sample"
        // finds nothing. GetTextResource also matches a name suffix, and the wildcard pattern
        // matches exactly one .txt resource.
        Assert.Equal("sample resource", EmbeddedResourceHelper.GetTextResourceStrict("Solverex.Tests.CoreHelpers.Sample.txt").Trim());
        Assert.Equal("sample resource", EmbeddedResourceHelper.GetTextResource("CoreHelpers.Sample.txt").Trim());
        Assert.Single(EmbeddedResourceHelper.EnumerateResourcesBytes("Solverex.Tests.CoreHelpers.*.txt"));
        Assert.Null(EmbeddedResourceHelper.TryGetTextResourceStrict("Solverex.Tests.CoreHelpers.sample.txt"));
        // A bare file name with strict lookup throws instead of returning null.
        Assert.Throws<ArgumentException>(() => EmbeddedResourceHelper.GetTextResourceStrict("Sample.txt"));
    }

    [Fact]
    public void DistributionPathsResolveAgainstTheCoreLibraryFolder()
    {
        // The distribution root is the folder of the assembly holding SolverexDistributionHelper.
        // Segments are combined onto it, and a missing folder yields null.
        var folder = Path.GetDirectoryName(typeof(SolverexDistributionHelper).Assembly.Location);

        Assert.Equal(folder, SolverexDistributionHelper.CoreEngineAssemblyDirectory);
        Assert.Equal(Path.Combine(folder!, "a", "b.txt"), SolverexDistributionHelper.GetPathInDistribution("a", "b.txt"));
        Assert.Null(SolverexDistributionHelper.TryGetFolderInDistribution("no-such-folder"));
    }

    public interface IMarker { }
    public sealed class B : IMarker { }
    public sealed class A : IMarker { }
    public abstract class Abstract : IMarker { }
    /// <summary>
    /// Neither NeedsArgument, which lacks a parameterless constructor, nor the abstract class
    /// appears in the result.
    /// </summary>
    public sealed class NeedsArgument(int value) : IMarker { public int Value => value; }

    [Fact]
    public void GetInterfacesCreatesEachInstantiableImplementationInNameOrder()
    {
        var found = AssemblyHelper.GetInterfaces<IMarker>(typeof(IMarker).Assembly);

        // A comes before B although B is declared first, so the instances are ordered by type
        // name.
        Assert.Equal([typeof(A), typeof(B)], found.Select(f => f.GetType()));
    }
}
