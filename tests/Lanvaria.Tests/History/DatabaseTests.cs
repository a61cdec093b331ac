/*
 * Checks the local SQLite database at its edges. A migration that fails partway leaves the file at
 * version 0 with no new table, and the history and settings pages built over that database then
 * show as unavailable instead of failing. Vacuum is skipped while the app is busy, and one
 * maintenance object makes a single real attempt. ShouldVacuum's thresholds are checked on page
 * counts.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Storage;
using Microsoft.Data.Sqlite;

namespace Lanvaria.Tests.History;

public class DatabaseTests
{
    [Fact]
    public async Task A_failed_migration_turns_history_off()
    {
        using var tree = new TempTree();
        var path = Path.Combine(tree.Root, "lanvaria.db");
        // A file at version 0 that already holds one of the first migration's tables.
        using (var conn = new SqliteConnection("Data Source=" + path))
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The first migration then meets a table it tries to create, so it throws inside
            // Migrate.
            cmd.CommandText = "CREATE TABLE operations(x)";
            cmd.ExecuteNonQuery();
        }
        var db = new LanvariaDb(path);

        // App.OpenHistory puts the migration's message in HistoryStatus (App itself is a WPF type).
        var status = new HistoryStatus { Error = Assert.ThrowsAny<SqliteException>(db.Migrate).Message };
        using (var conn = db.Open())
        using (var cmd = conn.CreateCommand())
        {
            // Reads the schema version and whether the first migration's scans table exists, in
            // one row.
            cmd.CommandText = "SELECT (SELECT user_version FROM pragma_user_version), (SELECT count(*) FROM sqlite_master WHERE name = 'scans')";
            using var r = cmd.ExecuteReader();
            r.Read();
            // Version 0 and no scans table: nothing the failed migration began is kept.
            Assert.Equal((0L, 0L), (r.GetInt64(0), r.GetInt64(1)));
        }

        // The history page gets the database that failed to migrate and the status that carries
        // its message.
        var history = new HistoryViewModel(new SqliteHistoryStore(db, new JournalRepository(db)), status,
            new SaveAs(Path.Combine(tree.Root, "x.csv")), new CsvExportWriter(), new ShellLog(), new InlineDispatcher());
        await history.LoadAsync();
        // The page shows its unavailable state, not a load error, and export stays disabled.
        Assert.True(history.IsUnavailableOpen);
        Assert.False(history.ExportCommand.CanExecute(null));
        Assert.Null(history.LoadError);

        // The settings page shares that status, so it turns read-only and shows the French
        // message.
        var settings = new SettingsViewModel(new RepositorySettingsStore(new SettingsRepository(db)), new Picker(),
            new ShellLog(), status, "rules");
        await settings.PageShownAsync();
        Assert.False(settings.CanEdit);
        Assert.StartsWith("La base locale n'a pas pu être ouverte", settings.Error);
        Assert.False(settings.AddExclusionCommand.CanExecute(null));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Vacuum_is_skipped_while_busy_and_tried_once(bool busyDuringRead)
    {
        using var tree = new TempTree();
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var busy = true;
        var vacuums = 0;
        // The shouldVacuum hook sets busy to the case's value and says yes, so the second call
        // covers the app becoming busy between reading the figures and vacuuming.
        var maintenance = new DatabaseMaintenance(db, () => busy, new CrashLog(Path.Combine(tree.Root, "erreurs.log")),
            shouldVacuum: (_, _, _) => { busy = busyDuringRead; return true; }, vacuum: () => vacuums++);

        // Busy: skipped, and the single attempt is kept for later.
        Assert.False(maintenance.TryVacuum());
        busy = false;
        // When busy is set during the read, this attempt vacuums nothing and returns false.
        Assert.Equal(!busyDuringRead, maintenance.TryVacuum());
        busy = false;
        // Busy is false and the hook would say yes, yet nothing runs: the second call used up the
        // attempt.
        Assert.False(maintenance.TryVacuum());
        Assert.Equal(busyDuringRead ? 0 : 1, vacuums);
    }

    /// <summary>
    /// free and pages count pages, and 64 MiB is 16 384 pages of 4 096 bytes. First case: 20 000
    /// pages (about 78 MiB) is a third of 60 000, so true. Second: 20 000 of 100 000 is a fifth,
    /// under a quarter. Third: 10 000 pages is about 39 MiB, under 64 MiB. Fourth: more free pages
    /// than the file holds is refused.
    /// </summary>
    [Theory]
    [InlineData(20_000, 4_096, 60_000, true)]
    [InlineData(20_000, 4_096, 100_000, false)]
    [InlineData(10_000, 4_096, 20_000, false)]
    [InlineData(70_000, 4_096, 60_000, false)]
    public void Vacuum_needs_64_MiB_free_and_a_quarter_of_the_file(long free, long pageSize, long pages, bool expected)
        => Assert.Equal(expected, LanvariaDb.ShouldVacuum(free, pageSize, pages));
}
