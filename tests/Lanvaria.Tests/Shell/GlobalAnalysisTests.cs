/*
 * Checks "analyse everything", which runs page analyses in waves, one wave after another. The disk
 * scan makes up the first wave. The virtual machines page reads that scan's results, so it sits in
 * the second wave with the startup and games pages. The report counts the analyses done, names the
 * ones that failed, and gives a summary message. The run is refused while a clean is in progress.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Games;
using Lanvaria.Core.Storage;
using Lanvaria.Tests.History;

namespace Lanvaria.Tests.Shell;

public class GlobalAnalysisTests
{
    /// <summary>Launchers that cannot be read.</summary>
    private sealed class UnreadableLibrary : IGameLibraryService
    {
        /// <summary>
        /// The launchers can never be read. GetAsync always throws, so the games page is the
        /// analysis that does not complete.
        /// </summary>
        public GameLibraryResult? Current => null;
        public event EventHandler? Changed { add { } remove { } }
        public Task<GameLibraryResult> GetAsync(bool refresh, CancellationToken ct) => throw new IOException("registre illisible");
    }

    /// <summary>
    /// The waves as App.BuildServices and App.GlobalAnalysisSteps join them (the dashboard that starts
    /// them holds WPF GridLengths through its drive cards, out of the test host's reach).
    /// </summary>
    private static (GlobalAnalysis Analysis, ScanSession Scans, VmsViewModel Vms) Build(TempTree tree, Func<bool> isCleaning)
    {
        // The database sits in the tree root's parent folder, outside the root the scan walks.
        var db = new LanvariaDb(Path.Combine(Path.GetDirectoryName(tree.Root)!, "lanvaria.db"));
        // Creates the schema before the repositories below use the database.
        db.Migrate();
        var ui = new InlineDispatcher();
        var status = new HistoryStatus();
        var shell = new ShellLog();
        // TreeDrives makes the temporary tree the only fixed drive, so the scan has exactly one
        // root.
        var scans = new ScanSession(new CoordinatorScanRunner(), new TreeDrives(tree.Root), new ScanRepository(db),
            new SettingsRepository(db), status, ui);
        var vms = new VmsViewModel(scans, shell, ui);
        var demo = new StartupDemo();
        var startup = new StartupViewModel(demo.ReaderService, demo.ToggleService, demo.Elevation, new StartupConfirmDialogService(),
            new NullStartupActionJournal(), new SystemToolLauncher(new SystemProcessStarter()), ui, isDemo: true);
        var games = new GamesViewModel(new UnreadableLibrary(), new GameUninstallDialogService(),
            new GameUninstallLauncher(new SystemProcessStarter()), new JournalGameActionJournal(new JournalRepository(db), status), shell, ui);
        // The first list is the first wave and holds only the disk scan. The second wave starts
        // after it, so the VM page can find the scanned images.
        return (new GlobalAnalysis(
        [
            [GlobalAnalysis.ForDiskScan(scans)],
            [
                new PageAnalysis("Démarrage", "Lecture des applis au démarrage…", startup.AnalyzeForAllAsync),
                new PageAnalysis("Jeux", "Lecture des jeux…", games.AnalyzeForAllAsync),
                new PageAnalysis("Machines virtuelles", "Recherche des machines virtuelles…", _ => vms.AnalyzeForAllAsync()),
            ],
        ], isCleaning), scans, vms);
    }

    [Fact]
    public async Task Analyse_everything_runs_the_waves_and_names_what_did_not_complete()
    {
        using var tree = new TempTree();
        tree.File("VMs/ubuntu.vhdx", 2_000_000);
        tree.File("docs/note.txt", 10);
        var (analysis, scans, vms) = Build(tree, () => false);

        // Runs the whole sequence without a clean probe reporting activity, since isCleaning
        // always returns false here.
        var report = await analysis.RunAsync();

        Assert.Equal(GlobalAnalysisEnd.Finished, report.End);
        Assert.Equal(["Jeux"], report.NotCompleted);
        // Four analyses in all. The disk scan, startup and VMs pages complete, and only the games
        // page fails.
        Assert.Equal((3, 4), (report.Done, report.Total));
        Assert.Equal("Terminé, 1 analyse n'a pas abouti : Jeux", report.Message);
        Assert.Equal(100, analysis.ProgressPercent);
        Assert.Equal(tree.Root, Assert.Single(scans.Results).Root);
        // Only the VHDX is listed. The text file in the tree is not an image.
        Assert.Equal(tree.PathOf("VMs/ubuntu.vhdx"), Assert.Single(vms.Disks).FullPath);
    }

    [Fact]
    public async Task Analyse_everything_is_refused_while_a_clean_runs()
    {
        using var tree = new TempTree();
        var clean = new CleanInProgress(honoursCancel: false);
        // The probe reads the live cleaning state, so the refusal follows the clean started just
        // below.
        var (analysis, scans, _) = Build(tree, () => clean.Session.IsCleaning);
        var execution = await clean.StartAsync();

        // Refused before anything runs: zero done and no scan result stored.
        var refused = await analysis.RunAsync();
        Assert.Equal(GlobalAnalysisEnd.Refused, refused.End);
        Assert.Equal(GlobalAnalysis.CleaningRunningMessage, refused.Message);
        Assert.Equal(0, refused.Done);
        Assert.Empty(scans.Results);

        clean.Finish();
        await execution;
        // Once the clean has finished, the same analysis runs through and stores one scan.
        Assert.Equal(GlobalAnalysisEnd.Finished, (await analysis.RunAsync()).End);
        Assert.Single(scans.Results);
    }
}
