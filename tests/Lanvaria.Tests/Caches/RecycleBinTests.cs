/*
 * Empties recycle bins through ShellRecycleBinEmptier over a fake shell and a real journal in a
 * temporary database. It then checks which bins were emptied, what the report says and the single
 * journalled operation. The roots passed mix a second spelling of C:, an empty bin, an unknown
 * drive and a folder that is not a drive root.
 */
using Lanvaria.App.Services;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Caches;

public class RecycleBinTests
{
    [Fact]
    public async Task Each_drive_bin_is_emptied_once_failures_are_reported_and_all_is_journalled()
    {
        using var tree = new TempTree();
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var journal = new JournalRepository(db);
        var shell = new Bins(new() { [@"C:\"] = new(true, 5_000, 3), [@"D:\"] = new(true, 0, 0) });
        var emptier = new ShellRecycleBinEmptier(new RecycleBinCleaner(shell, journal, _ => 1_000_000));

        // "c:" and C:\ name the same bin, D:\ is listed with zero bytes, E:\ is absent from Bins,
        // and C:\Windows is not a root.
        var report = await emptier.EmptyAsync(["c:", @"C:\", @"D:\", @"E:\", @"C:\Windows"], CancellationToken.None);

        Assert.Equal(new[] { @"C:\" }, shell.Emptied); // once, and never an empty bin
        Assert.Equal(new[] { (@"Corbeille de C:\", true) }, report.Entries.Where(e => e.Success).Select(e => (e.Path, e.Success)));
        Assert.Equal(5_000, report.DeletedBytes);
        Assert.Contains(report.Entries, e => e.Error == @"Impossible de lire la corbeille de E:\");
        Assert.Contains(report.Entries, e => e.Path == @"Corbeille de C:\Windows" && e.Error.StartsWith("Lecteur invalide"));

        var operation = Assert.Single(journal.Operations(null, null));
        Assert.Equal(("recycle-bin", "Vider la corbeille", 5_000L), (operation.Kind, operation.Title, operation.EstimatedBytes));
        // There is one success for C:\ and two failures, E:\ and C:\Windows; the second C:\ and
        // the empty D:\ count as neither.
        Assert.Equal((1, 2, 5_000L), (operation.SuccessCount, operation.FailedCount, operation.SuccessBytes));
        Assert.Equal(report.OperationId, operation.Id);
    }

    /// <summary>The shell's recycle bins, one per drive root; a drive not listed cannot be read.</summary>
    private sealed class Bins(Dictionary<string, RecycleBinQuery> bins) : IRecycleBinShell
    {
        public List<string> Emptied { get; } = [];

        public RecycleBinQuery Query(string driveRoot) => bins.GetValueOrDefault(driveRoot) ?? new(false, 0, 0);

        public int Empty(string driveRoot)
        {
            Emptied.Add(driveRoot);
            return 0;
        }
    }
}
