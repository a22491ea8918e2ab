/*
 * Exercises three helpers. A case-insensitive concurrent set is filled from parallel threads and
 * then checked for count, removal and enumeration. A free port is confirmed by binding a listener
 * to it on loopback. A file search must report only the first case-sensitive match in each file
 * and quietly skip a missing one.
 */
using System.Net;
using System.Net.Sockets;
using Solverex.Base.Network;
using Solverex.Base.Types;
using Solverex.Platform;

namespace Solverex.Tests.Base;

public class PlatformTests
{
    [Fact]
    public void ConcurrentHashSetKeepsOneOfEachItemAddedFromManyThreads()
    {
        var set = new ConcurrentHashSet<string>(StringComparer.OrdinalIgnoreCase);

        // i % 100 yields 100 distinct names whose case alternates. The OrdinalIgnoreCase comparer
        // folds "item7" and "ITEM7" together, so each name counts once and Count ends at 100.
        Parallel.For(0, 1000, i => set.Add(i % 2 == 0 ? $"item{i % 100}" : $"ITEM{i % 100}"));

        Assert.Equal(100, set.Count);
        Assert.False(set.Add("Item7"));
        Assert.True(set.Remove("item7"));
        var stillThere = set.Contains("ITEM7");
        Assert.False(stillThere);
        // The enumerator taken here does not see the Add that follows, so it walks a snapshot
        // rather than the live set.
        var snapshot = set.GetEnumerator();
        set.Add("late");
        var seen = new List<string>();
        while (snapshot.MoveNext()) seen.Add(snapshot.Current);
        Assert.DoesNotContain("late", seen);
    }

    [Fact]
    public void FreePortCanBeBoundOnLoopback()
    {
        var port = NetworkHelper.FindAvailablePort();

        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        listener.Stop();
        Assert.InRange(NetworkHelper.FindNextFreeTcpPort(), 1, 65535);
    }

    [Fact]
    public void SearchInFilesReportsTheFirstMatchingLineOfEachExistingFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var a = Path.Combine(dir, "a.txt");
        var b = Path.Combine(dir, "b.txt");
        File.WriteAllLines(a, ["none", "has Needle", "Needle again"]);
        File.WriteAllLines(b, ["needle in lower case"]);

        var found = FileUtilities.SearchInFiles("Needle", a, b, Path.Combine(dir, "missing.txt"));

        Directory.Delete(dir, true);
        // b.txt is absent because its "needle" is lowercase, so the match is case-sensitive. a.txt
        // reports only "has Needle", the second line, as :1, so the line number is zero-based. The
        // missing file adds nothing.
        Assert.Equal([$"{a}:1 \"has Needle\""], found);
    }
}
