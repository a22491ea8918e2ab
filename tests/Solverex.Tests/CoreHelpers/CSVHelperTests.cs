/*
 * Tests CSVHelper.Parse with and without a header row. Quoted fields keep commas, a doubled quote
 * becomes one quote, and a quoted CRLF becomes "\n". Without a header every complete record is
 * kept, empty fields included, but an unclosed quoted last record is dropped.
 */
using Solverex.Core.Helpers;

namespace Solverex.Tests.CoreHelpers;

public class CSVHelperTests
{
    [Fact]
    public void ParseTakesHeaderAndKeepsQuotedCommasQuotesAndLineBreaks()
    {
        // trimEntries strips the space before "size"; it is not applied inside quotes here, since
        // no quoted field has edge spaces.
        var rows = CSVHelper.Parse("name, size\n\"a,b\",\"say \"\"hi\"\"\"\n\"two\r\nlines\",3\n", true, out var headers, trimEntries: true);

        Assert.Equal(["name", "size"], headers);
        Assert.Equal(2, rows.Length);
        Assert.Equal(["a,b", "say \"hi\""], rows[0]);
        Assert.Equal(["two\nlines", "3"], rows[1]);
    }

    [Fact]
    public void ParseWithoutHeaderKeepsEveryRecordAndDropsAnUnclosedLastRecord()
    {
        var rows = CSVHelper.Parse("a,b\n,\n\"open,c", false, out var headers);

        Assert.Empty(headers);
        Assert.Equal(new[] { new[] { "a", "b" }, new[] { "", "" } }, rows);
    }
}
