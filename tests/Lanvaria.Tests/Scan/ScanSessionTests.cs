/*
 * Checks the disk scan session against a real tree and the SQLite scan store. A scan gives sizes
 * per folder, the biggest files and counts per extension, and each saved scan lets the drive card
 * compare used space with the scan before. A cancelled scan, a failed save and a missing drive
 * each keep or replace the shown results in a set way. The delta text's sign, units and date are
 * checked alone.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Scan;

public class ScanSessionTests
{
    [Fact]
    public async Task Disk_scan_gives_sizes_biggest_files_extensions_and_the_change_since_the_previous_scan()
    {
        using var bench = new ScanBench();
        var t = bench.Tree;
        var film = t.File("videos/film.mkv", 3_000_000);
        var clip = t.File("videos/clip.mkv", 2_000_000);
        var note = t.File("docs/note.txt", 1_000);
        var pdf = t.File("docs/deep/rapport.pdf", 1_500_000);
        var readme = t.File("README", 10);
        bench.Drives.Roots.Add(t.Root);

        await bench.Session.StartAsync();

        var first = Assert.Single(bench.Session.Results);
        Assert.Null(bench.Session.Error);
        // 3 000 000 + 2 000 000 + 1 000 + 1 500 000 + 10 = 6 501 010 bytes in five files.
        Assert.Equal((5L, 6_501_010L), (first.Tree.FileCount, first.Tree.LogicalSize));
        Assert.Equal(5_000_000, first.Find(t.PathOf("videos"))!.LogicalSize);
        Assert.Equal(1_501_000, first.Find(t.PathOf("docs"))!.LogicalSize);
        // Biggest first: film, clip, rapport.pdf, note.txt, README.
        Assert.Equal([film, clip, pdf, note, readme], first.Top50.Select(f => f.FullPath));
        Assert.Equal([(".mkv", 2L), (".pdf", 1L), (".txt", 1L), ("(aucune)", 1L)],
            first.Extensions.Select(e => (e.Extension, e.Count)));
        // One scan saved: the card has nothing to compare with yet.
        Assert.Equal(5, bench.Scans.GetLatest(t.Root)!.FileCount);
        Assert.Null(bench.Scans.CompareWithPrevious(t.Root));

        t.File("videos/bonus.mkv", 2_000_000);
        await bench.Session.StartAsync();

        var second = Assert.Single(bench.Session.Results);
        Assert.Equal(6, second.Tree.FileCount);
        // The card's line compares the used space of this scan with the one before it.
        Assert.Equal(new ScanDelta(second.TotalBytes - second.FreeBytes - (first.TotalBytes - first.FreeBytes), first.StartedUtc),
            bench.Scans.CompareWithPrevious(t.Root));
    }

    [Theory]
    [InlineData(1_610_612_736L, "+1,5 Go depuis le 03/03")]
    [InlineData(-5_242_880L, "−5 Mo depuis le 03/03")]
    [InlineData(0L, "Aucun changement depuis le 03/03")]
    public void Delta_text_gives_the_sign_and_the_previous_day(long usedDelta, string expected)
        => Assert.Equal(expected, DeltaText.Format(new ScanDelta(usedDelta, new DateTime(2025, 3, 3, 12, 0, 0, DateTimeKind.Utc))));

    [Fact]
    public async Task Cancelled_scan_keeps_the_previous_results_and_saves_nothing()
    {
        using var bench = new ScanBench();
        bench.Tree.File("A/a.bin", 1_000);
        bench.Tree.File("B/b.bin", 2_000);
        bench.Drives.Roots.AddRange([bench.Tree.PathOf("A"), bench.Tree.PathOf("B")]);
        await bench.Session.StartAsync();
        var previous = bench.Session.Results;
        Assert.Equal(2, previous.Count);

        // Escape as soon as the first disk of the next scan shows its new result.
        var sawPartial = false;
        bench.Session.StateChanged += (_, _) =>
        {
            // Fires once the session has replaced its results with the new scan's first disk but
            // is not yet finishing.
            if (bench.Session.IsScanning && !bench.Session.IsFinishing && !ReferenceEquals(previous, bench.Session.Results))
            {
                sawPartial = true;
                bench.Session.Cancel();
            }
        };
        await bench.Session.StartAsync();

        Assert.True(sawPartial);
        // Cancelling brings back the same list object the earlier scan left.
        Assert.Same(previous, bench.Session.Results);
        Assert.Null(bench.Session.Error);
        Assert.False(bench.Session.IsScanning);
        // Folder A has only the first scan saved, so the cancelled one was not stored.
        Assert.Null(bench.Scans.CompareWithPrevious(bench.Tree.PathOf("A")));
    }

    [Fact]
    public async Task Failed_save_sets_the_error_and_keeps_the_new_results()
    {
        // The database opens but holds no table: reading the exclusions and saving both fail.
        using var bench = new ScanBench(migrated: false);
        bench.Tree.File("a.bin", 1_000);
        bench.Drives.Roots.Add(bench.Tree.Root);

        await bench.Session.StartAsync();

        Assert.Equal(ScanSession.SaveFailedMessage, bench.Session.Error);
        // The error is set, but the new results are shown anyway.
        Assert.Equal(1_000, Assert.Single(bench.Session.Results).Tree.LogicalSize);
    }

    [Theory]
    [InlineData(false, "Aucun disque fixe n'a été trouvé. Vérifie que tes disques sont connectés puis relance l'analyse.")]
    [InlineData(true, "n'est plus accessible. Vérifie qu'il est branché puis relance l'analyse.")]
    public async Task Scan_without_its_drive_gives_the_french_error_and_keeps_the_previous_results(bool driveGone, string error)
    {
        using var bench = new ScanBench();
        var disk = bench.Tree.Dir("disque");
        bench.Tree.File("disque/a.bin", 1_000);
        if (driveGone)
        {
            // The drive list read after this scan still names the disk unplugged since.
            bench.Drives.Roots.Add(disk);
            await bench.Session.StartAsync();
            Directory.Delete(disk, recursive: true);
        }
        var previous = bench.Session.Results;

        await bench.Session.StartAsync();

        Assert.EndsWith(error, bench.Session.Error);
        // The message names the missing disk's path.
        if (driveGone) Assert.StartsWith("Le disque " + disk + " ", bench.Session.Error);
        Assert.Same(previous, bench.Session.Results);
        // The earlier results stay: one disk when the drive went missing, none when there was
        // never one.
        Assert.Equal(driveGone ? 1 : 0, previous.Count);
    }
}
