/*
 * Covers files that another program holds open. CleanExecutor deletes what it can and reports the
 * held file as locked. CleanOutcome turns locked bytes plus a recorded running program into a
 * warning headline and advice to close it. Asking a windowless process to close leaves it running
 * with a message. explorer.exe cannot be offered for closing, and closing Lanvaria itself returns
 * true without any action the test can see.
 */
using System.Diagnostics;
using Lanvaria.App.Elevation;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Caches;

/// <summary>Files that a program holds open: left in place, reported, and the program asked to close.</summary>
public class HeldFilesTests
{
    [WindowsFact]
    public async Task File_held_open_is_reported_locked_and_left_while_the_rest_goes()
    {
        using var tree = new TempTree();
        var held = tree.File("Cache/held.bin", 4096);
        var free = tree.File("Cache/free.bin", 4096);
        var cache = PathExpander.ToLongPath(tree.PathOf("Cache"));
        var guard = PathGuard.ForCurrentUser();
        // One contents-only item over Cache: 8192 bytes for two files of 4096.
        var plan = CleanPlan.Create(guard, "caches", "Nettoyage des caches (1 règle)",
            [new CleanItem(cache, true, 8192, true)], DeleteMethod.Permanent, false);

        CleanReport report;
        // FileShare.None keeps held.bin exclusively open for the whole ExecuteAsync, so deleting
        // it fails while free.bin goes.
        using (new FileStream(held, FileMode.Open, FileAccess.Read, FileShare.None))
            report = await new CleanExecutor(guard).ExecuteAsync(plan, null, CancellationToken.None);

        Assert.True(File.Exists(held));
        Assert.False(File.Exists(free));
        // Exactly one entry fails, and it is the held file, marked Locked with the shared message.
        var locked = Assert.Single(report.Entries, e => !e.Success);
        Assert.True(locked.Locked);
        Assert.Equal(CleanMessages.Locked, locked.Error);
        Assert.EndsWith("held.bin", locked.Path);
        Assert.True(report.LockedBytes > 0);
    }

    [Fact]
    public void Outcome_names_locked_bytes_and_the_program_to_close()
    {
        // The selection records steam as a program to close. The report's fourth figure, 4_096, is
        // the locked bytes.
        var selection = new CacheSelection(null!, null!, DeleteMethod.Permanent, null!, [], [], ["steam"], 12_288, []);
        var report = new CleanReport(12_288, 0, 0, 4_096,
        [
            new CleanEntryResult(@"C:\Cache\free.bin", 8_192, DeleteMethod.Permanent, true, false, null!),
            new CleanEntryResult(@"C:\Cache\held.bin", 4_096, DeleteMethod.Permanent, false, true, CleanMessages.Locked) { Failure = CleanFailure.Locked },
        ])
        { FreeSpaceMeasured = false, Method = DeleteMethod.Permanent, RunningProcessesAtStart = ["steam"] };

        var outcome = new CleanOutcome(new CleanPreview(PreviewKind.Selection, selection, true, 1, [], []),
            [new CleanPart(CleanPartKind.Permanent, PartState.Done, report, null, 12_288)], cancelled: false);

        // Freed bytes come from the successful entry only, 8_192, not from the 12_288 estimate.
        Assert.Equal(8_192, outcome.FreedBytes);
        Assert.Equal($"{ByteFormat.Format(8_192)} libérés · {ByteFormat.Format(4_096)} verrouillés (en cours d'utilisation)", outcome.Headline);
        // The running process name steam is shown as Steam in the advice.
        Assert.Contains("Steam était ouvert : ses fichiers verrouillés sont restés en place. Ferme Steam puis relance le nettoyage.", outcome.Lines);
        Assert.Equal((@"C:\Cache\held.bin", "Verrouillé", CleanMessages.Locked), (outcome.Details[0].Path, outcome.Details[0].Status, outcome.Details[0].Error));
        // Locked bytes turn the outcome into a warning.
        Assert.Equal(OutcomeSeverity.Warning, outcome.Severity);
    }

    [Fact]
    public async Task Program_without_a_window_is_asked_never_killed_and_reported_still_open()
    {
        using var tree = new TempTree();
        var journal = new JournalRepository(new LanvariaDb(Path.Combine(tree.Root, "db")));
        // A zero closeProbeDelay lets the close attempt report at once.
        var session = new CleaningSession(new MachineCleaningBootstrap(journal, null),
            new LauncherElevatedCleanRunner(new ElevationLauncher(journal)),
            new ShellRecycleBinEmptier(new RecycleBinCleaner(new ShellRecycleBin(), journal)),
            new ProcessCloser(), new InlineDispatcher(), closeProbeDelay: TimeSpan.Zero);
        // A child without a window that keeps running: 60 pings on Windows, sleep 60 elsewhere.
        var (file, arguments) = OperatingSystem.IsWindows() ? ("ping", "-n 60 127.0.0.1") : ("sleep", "60");
        using var child = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })!;
        try
        {
            var row = new ProcessRowViewModel(child.ProcessName, session.CloseProcessAsync);
            await row.CloseCommand.ExecuteAsync(null);

            Assert.Equal(ProcessNames.DisplayName(child.ProcessName) + " ne s'est pas fermé : ferme-le toi-même puis relance.", row.Message);
            // Still running, so the close attempt did not kill it.
            Assert.False(child.HasExited);
            // The shell and Lanvaria itself are never offered for closing.
            Assert.False(new ProcessRowViewModel("explorer.exe", session.CloseProcessAsync).CanClose);
            Assert.True(await session.CloseProcessAsync("Lanvaria.App"));
        }
        finally
        {
            // Killed in finally so the child never outlives the test, even when an assertion
            // fails.
            child.Kill();
        }
    }
}
