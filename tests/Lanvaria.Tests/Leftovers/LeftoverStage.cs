/*
 * Builds the leftovers page with its real analysis and cleaning session over a temporary demo
 * tree. Installed programs are read from an in-memory registry, with no Store apps and no games,
 * and rules come from the rules folder beside the test binaries. The same SQLite database backs
 * settings, the journal and exclusions. One inline dispatcher runs all UI posts synchronously, and
 * the dialog service confirms every dialog that has work to do. Folder adds demo folders to be
 * found.
 */
using Lanvaria.App.Elevation;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Games;
using Lanvaria.Core.Software;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Leftovers;

/// <summary>
/// The leftovers page as App.BuildServices joins it, over a <c>--demo-leftovers</c> tree in a
/// temporary folder: installed programs from an <see cref="InMemoryRegistry"/> (the machine's
/// registry is Windows-only), no Store apps and no games.
/// </summary>
internal sealed class LeftoverStage : IDisposable
{
    /// <summary>
    /// Disposed with the stage, taking the database and demo folders with it.
    /// </summary>
    private readonly TempTree _tree = new();

    public LeftoverStage(params string[] installed)
    {
        var local = _tree.Root;
        // The switch accepts only %LOCALAPPDATA%\Temp\lanvaria-demo-…
        var demoDir = Path.Combine(local, "Temp") + @"\lanvaria-demo-1";
        Directory.CreateDirectory(demoDir);
        // The error message is the assertion's text, so a refused demo folder says why.
        Assert.True(LeftoverDemo.TryCreate(demoDir, local, out var demo, out var error), error);
        Demo = demo!;

        foreach (var (name, i) in installed.Select((n, i) => (n, i)))
        {
            // Each name goes under its own key, App0, App1 and so on, as a DisplayName.
            Registry.Set(Hive.CurrentUser, InstalledProgramsProvider.UninstallKey + @"\App" + i, "DisplayName", name);
        }

        // LoadDefault takes the rules file from this folder.
        var rules = OrphanRulesLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules"));
        var db = new LanvariaDb(Path.Combine(_tree.Root, "lanvaria.db"));
        db.Migrate();
        Settings = new SettingsRepository(db);
        var journal = new JournalRepository(db);

        var games = new GameLibraryService(() => new GameLibrary([]));
        // The scanner walks the demo roots only, so the machine's real folders are never scanned.
        var analysis = new LeftoverAnalysis(
            new InstalledProgramsProvider(Registry),
            new AppxProvider(new NoStoreApps()),
            MachineLeftoverScanService.ExtraSources(games),
            () => rules,
            r => new LeftoverScanner(Demo.Roots, r));

        // Shared by the session and the page, so every UI update happens on the calling thread
        // before await returns.
        var ui = new InlineDispatcher();
        var session = new CleaningSession(
            new MachineCleaningBootstrap(journal, null),
            new LauncherElevatedCleanRunner(new ElevationLauncher(journal)),
            new ShellRecycleBinEmptier(new RecycleBinCleaner(new ShellRecycleBin(), journal)),
            new ProcessCloser(),
            ui,
            leftoverCheck: new LeftoverDeletionCheck(Demo.AppDataRoots, rules));
        ViewModel = new LeftoversViewModel(new AnalysisScan(analysis), session, Dialogs, new ShellActions(),
            new SettingsLeftoverExclusions(Settings), ui);
    }

    public LeftoverDemo Demo { get; }

    public InMemoryRegistry Registry { get; } = new();

    public SettingsRepository Settings { get; }

    public ConfirmingDialogs Dialogs { get; } = new();

    public LeftoversViewModel ViewModel { get; }

    /// <summary>Creates <c>&lt;demo&gt;\&lt;root&gt;\&lt;folder&gt;</c> with one file, and returns the folder.</summary>
    public string Folder(string root, string folder, string file = "settings.ini", int bytes = 4096)
    {
        // Root is a name under the demo folder, such as "Roaming" or "Local".
        var path = Path.Combine(Demo.Directory, root, folder);
        // Creates the parent of the file path, so a file name with subfolders also works.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, file))!);
        File.WriteAllBytes(Path.Combine(path, file), new byte[bytes]);
        return path;
    }

    public void Dispose() => _tree.Dispose();

    internal sealed class NoStoreApps : IAppxSource
    {
        public IReadOnlyList<AppxPackageInfo> GetPackages() => [];
    }

    /// <summary>MachineLeftoverScanService's own analysis, with the registry and Store seams above.</summary>
    private sealed class AnalysisScan(LeftoverAnalysis analysis) : ILeftoverScanService
    {
        public Task<LeftoverResult> ScanAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct) =>
            analysis.AnalyzeAsync(progress, ct);

        public FolderExplanation? Explain(string path) => analysis.Explain(path);
    }
}

/// <summary>Keeps each confirmation dialog and confirms it when it has work to do.</summary>
internal sealed class ConfirmingDialogs : IConfirmDialogService
{
    public List<CleanConfirmViewModel> Shown { get; } = [];

    /// <summary>
    /// Confirms only when ConfirmCommand can run, and returns whatever IsConfirmed then holds.
    /// </summary>
    public Task<bool> ShowAsync(CleanConfirmViewModel dialog)
    {
        Shown.Add(dialog);
        if (dialog.ConfirmCommand.CanExecute(null))
        {
            dialog.ConfirmCommand.Execute(null);
        }

        return Task.FromResult(dialog.IsConfirmed);
    }
}
