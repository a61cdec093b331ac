using Lanvaria.App.Elevation;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Games;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Files;

/// <summary>
/// The duplicates page as App.BuildServices joins it: ScanSession over the real scanner,
/// SessionFileScanSource, CleaningSession (MachineCleaningBootstrap, Downloads folder, installer age
/// from the settings), DuplicatesViewModel and DuplicateRecoverableSource; with the inline
/// dispatcher, one "drive" that is the temporary tree, and a game list given by the test.
/// </summary>
internal sealed class FileTabsHarness : IDisposable
{
    public TempTree Tree { get; } = new();
    public SettingsRepository Settings { get; }
    public ScanSession Scans { get; }
    public CleaningSession Cleaning { get; }
    public DuplicatesViewModel Vm { get; }
    public DuplicateRecoverableSource Recoverable { get; }

    /// <param name="source">Replaces the SessionFileScanSource (see <see cref="FolderScanSource"/>).</param>
    public FileTabsHarness(IFileScanSource? source = null, params string[] gameFolders)
    {
        var ui = new InlineDispatcher();
        var db = new LanvariaDb(Path.Combine(Path.GetDirectoryName(Tree.Root)!, "lanvaria.db"));
        db.Migrate();
        var journal = new JournalRepository(db);
        Settings = new SettingsRepository(db);
        Scans = new ScanSession(new CoordinatorScanRunner(), new TreeDrives(Tree.Root), new ScanRepository(db),
            Settings, new HistoryStatus(), ui);
        Cleaning = new CleaningSession(new MachineCleaningBootstrap(journal, null),
            new LauncherElevatedCleanRunner(new ElevationLauncher(journal)),
            new ShellRecycleBinEmptier(new RecycleBinCleaner(new ShellRecycleBin(), journal)), new ProcessCloser(), ui)
        {
            DownloadsFolder = Tree.PathOf("Downloads"),
            InstallerMaxAgeDays = () => Settings.InstallerMaxAgeDays,
        };
        Vm = new DuplicatesViewModel(Scans, Cleaning, new RefusingDialogs(), new ShellActions(), ui, new Games(gameFolders),
            source ?? new SessionFileScanSource(Scans));
        Recoverable = new DuplicateRecoverableSource(Vm);
    }

    /// <summary>Scans the tree, then opens the page (its Loaded handler) on the given tab.</summary>
    public async Task OpenAsync(FileTab tab)
    {
        await Scans.StartAsync();
        Assert.Null(Scans.Error);
        await Vm.InitializeAsync();
        Vm.SelectedTabIndex = (int)tab;
        await Vm.TabComputation;
        Assert.Null(Vm.Error);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Tree.Dispose();
    }

    private sealed class Games(string[] folders) : IGameLibraryService
    {
        public GameLibraryResult? Current => null;
        public event EventHandler? Changed { add { } remove { } }
        public Task<GameLibraryResult> GetAsync(bool refresh, CancellationToken ct) => Task.FromResult(new GameLibraryResult(
            folders.Select(f => new InstalledGame(f, f, Launcher.Steam, f, 0, null, LastPlayedSource.Inconnu, new UninstallAction("uri", "x"))).ToList(),
            true, new Dictionary<Launcher, GameDetectionResult>(), [], []));
    }

    private sealed class RefusingDialogs : IConfirmDialogService
    {
        public Task<bool> ShowAsync(CleanConfirmViewModel dialog) => Task.FromResult(false);
    }
}

/// <summary>
/// A scan of a plain folder whose paths are joined with the platform's separator. DiskScanner
/// joins with '\' (Windows code); ArchiveAnalyzer then reads the names with Path.GetFileName, which
/// splits them only on Windows, so the archive tab reads this stand-in of the scan instead.
/// </summary>
internal sealed class FolderScanSource(string root) : IFileScanSource
{
    public IReadOnlyList<ScanResult> Results { get; } =
        [new ScanResult(root, Node(new DirectoryInfo(root), null), [], [], DateTime.UtcNow, TimeSpan.Zero, 0, 0)];
    public bool IsScanning => false;
    public event EventHandler? Changed { add { } remove { } }

    private static DirNode Node(DirectoryInfo dir, DirNode? parent)
    {
        var node = new DirNode(dir.Name, dir.FullName, parent);
        foreach (var f in dir.GetFiles())
        {
            node.LogicalSize += f.Length;
            node.FileCount++;
            if (f.Length >= 1 << 20) node.BigFiles.Add(new FileEntry(f.FullName, f.Length, f.Length, f.LastWriteTimeUtc));
        }
        foreach (var child in dir.GetDirectories().Select(d => Node(d, node)))
        {
            node.Children.Add(child);
            node.LogicalSize += child.LogicalSize;
            node.FileCount += child.FileCount;
        }
        return node;
    }
}
