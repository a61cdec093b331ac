/*
 * Checks the operation history from journal to screen to CSV. Rows written the way the cleaner,
 * the Recycle Bin cleaner and the game journal write them are read back by the history page. They
 * come out as summaries with method and count texts, narrowed by a path filter and a date range,
 * and exported one line per entry. The CSV field rules and the journal's non-deleting actions are
 * then checked alone.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.History;

public class HistoryTests
{
    [Fact]
    public async Task Journalled_operations_are_listed_filtered_and_exported_to_csv()
    {
        using var tree = new TempTree();
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var journal = new JournalRepository(db);
        var status = new HistoryStatus();

        // A cache clean written as CleanExecutor writes it: the row, the entries, the free space.
        var started = new DateTime(2024, 3, 10, 12, 0, 0, DateTimeKind.Utc);
        // 7 168 is the three entries' sizes added up: 4 096 + 2 048 + 1 024.
        var op = journal.BeginOperation("caches", "Nettoyage des caches", 7_168, started);
        journal.LogBatch(op, [
            (new CleanEntryResult(@"C:\Users\Léa\AppData\Local\Temp\a.tmp", 4_096, DeleteMethod.RecycleBin, true, false, null!), started),
            (new CleanEntryResult(@"C:\Users\Léa\AppData\Local\Temp\b;c.log", 2_048, DeleteMethod.Permanent, true, false, null!), started),
            (new CleanEntryResult(@"C:\Users\Léa\AppData\Local\Discord\Cache\data_1", 1_024, DeleteMethod.RecycleBin, false, true, "Utilisé par Discord"), started),
        ]);
        // Free space rises from 1 000 000 to 1 006 144, which is 6 144 bytes, the two successful
        // entries.
        journal.EndOperation(op, 1_000_000, 1_006_144);
        // Then the Recycle Bin emptied and a game uninstall, as their own writers record them.
        await new RecycleBinCleaner(new FullBin(), journal, _ => null).EmptyRecycleBinAsync(["c:"], default);
        new JournalGameActionJournal(journal, status).Record(new GameActionEntry(
            "Désinstallation de Hades (Steam) : lancée", @"D:\Jeux\Hades", 15_000_000_000, "launcher-opened", true, null));

        var shell = new ShellLog();
        var export = Path.Combine(tree.Root, "export.csv");
        var vm = new HistoryViewModel(new SqliteHistoryStore(db, journal), status, new SaveAs(export), new CsvExportWriter(),
            shell, new InlineDispatcher(), today: () => new DateTime(2024, 3, 11), pathDebounce: TimeSpan.Zero);

        await vm.LoadAsync();
        // The list runs from the last recorded operation to the first.
        Assert.Equal(["game-uninstall", "recycle-bin", "caches"], vm.Operations.Select(o => o.Operation.Summary.Kind));
        var clean = vm.Operations[2];
        // The two successful entries used different methods, so the text names both.
        Assert.Equal("Corbeille et définitive", clean.MethodText);
        // The Discord entry failed with its locked flag set, so it counts as locked and not as a
        // failure.
        Assert.Equal("2 réussis · 1 verrouillé · 0 échec", clean.CountsText);
        // The locked entry's 1 024 bytes stay out of the freed total.
        Assert.Equal(6_144, clean.Operation.Summary.SuccessBytes);
        Assert.Equal("Corbeille vidée", vm.Operations[1].MethodText);
        // The uninstall names 15 000 000 000 bytes but is a logged action, so it frees nothing in
        // the history.
        Assert.Equal(0, vm.Operations[0].Operation.Summary.SuccessBytes);

        // The path filter keeps the operations holding a matching entry, and only those entries.
        vm.PathFilter = "discord";
        await vm.Current;
        var found = Assert.Single(vm.Operations);
        // Entries load only when a row opens, so Loading is awaited before reading them.
        found.IsExpanded = true;
        await found.Loading;
        Assert.Equal("Verrouillé", Assert.Single(found.Entries).Result);

        // A single day keeps the clean of that day.
        await vm.ShowAllCommand.ExecuteAsync(null);
        Assert.Equal(3, vm.Operations.Count);
        // The injected today is 11 March, and the range is set to 10 March alone.
        vm.FromDate = vm.ToDate = new DateTime(2024, 3, 10);
        await vm.Current;
        Assert.Equal("caches", Assert.Single(vm.Operations).Operation.Summary.Kind);

        // The export writes the filtered rows to the chosen file.
        await vm.ExportCommand.ExecuteAsync(null);
        // Export writes one line per entry, so the single caches operation gives three lines.
        Assert.Equal("3 lignes exportées dans export.csv.", vm.ExportResult);
        var lines = File.ReadAllLines(export);
        Assert.Equal(CsvExport.Header, lines[0]);
        Assert.Equal(4, lines.Length);
        Assert.All(lines[1..], l => Assert.Equal("Nettoyage des caches", l.Split(';')[1]));
        // The path with a semicolon is quoted, 2 048 bytes shows as "2 Ko", and the empty reason
        // leaves the line ending on a separator.
        Assert.EndsWith(@";""C:\Users\Léa\AppData\Local\Temp\b;c.log"";2048;2 Ko;Suppression définitive;Réussi;", lines[2]);
        Assert.EndsWith(";1024;1 Ko;Corbeille;Verrouillé;Utilisé par Discord", lines[3]);

        vm.OpenExportFolderCommand.Execute(null);
        // Opening the export folder hands the exported file's own path to the shell.
        Assert.Equal([export], shell.Opened);
    }

    /// <summary>
    /// Fields holding a semicolon, a quote or a line break are quoted with inner quotes doubled; a
    /// leading =, - or @ gets an apostrophe, placed inside the quotes when both apply.
    /// </summary>
    [Theory]
    [InlineData("simple", "simple")]
    [InlineData("a;b", "\"a;b\"")]
    [InlineData("dit \"non\"", "\"dit \"\"non\"\"\"")]
    [InlineData("ligne\r\nsuite", "\"ligne\r\nsuite\"")]
    [InlineData("=HYPERLINK(\"x\")", "\"'=HYPERLINK(\"\"x\"\")\"")]
    [InlineData("-rf", "'-rf")]
    [InlineData("@cmd", "'@cmd")]
    public void Csv_fields_are_quoted_and_formulas_defused(string value, string field)
        => Assert.Equal(field, CsvExport.Field(value));

    /// <summary>The action names as their writers pass them (GamesViewModel, JournalStartupActionJournal).</summary>
    [Theory]
    [InlineData("startup-approved", "Démarrage modifié (StartupApproved)")]
    [InlineData("settings-opened", "Paramètres Windows ouverts")]
    [InlineData("launcher-opened", "Launcher ouvert")]
    [InlineData("uninstaller-opened", "Désinstalleur ouvert")]
    public void Journal_actions_are_kept_by_name_and_out_of_the_freed_total(string action, string label)
    {
        using var tree = new TempTree();
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var journal = new JournalRepository(db);
        var now = DateTime.UtcNow;
        var op = journal.BeginOperation("game-uninstall", "Désinstallation", 10_000, now);
        // The action is written under its action name, with 10 000 bytes named for the folder.
        journal.LogAction(op, @"D:\Jeux\X", 10_000, action, true, null, now);

        var row = Assert.Single(journal.Query(null, null));
        Assert.Equal(action, row.Action);
        // The named bytes are not counted as freed, and the operation lists no delete method.
        Assert.Equal(0, Assert.Single(journal.Operations(null, null)).SuccessBytes);
        Assert.Empty(Assert.Single(new SqliteHistoryStore(db, journal).Operations(null, null, null)).Methods);
        var csv = Path.Combine(tree.Root, "a.csv");
        CsvExport.Write([row], csv);
        // In the CSV the action name is replaced by its French label in the method column.
        Assert.Contains($";{label};Réussi;", File.ReadAllLines(csv)[1]);
        // A call with an empty path, zero size and the label in place of the action name is
        // refused.
        Assert.Throws<ArgumentException>(() => journal.LogAction(op, "", 0, label, true, null, now));
    }
}
