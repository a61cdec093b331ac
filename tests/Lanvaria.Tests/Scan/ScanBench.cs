using Lanvaria.App.Services;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Scan;

/// <summary>
/// The disk scan as App.BuildServices joins it (ScanSession, CoordinatorScanRunner, ScanRepository,
/// SettingsRepository), with a database in a temporary folder and the given roots as the fixed drives.
/// </summary>
internal sealed class ScanBench : IDisposable
{
    public ScanBench(bool migrated = true)
    {
        var db = new LanvariaDb(Path.Combine(Path.GetDirectoryName(Tree.Root)!, "lanvaria.db"));
        // As App.OpenHistory does at start; without it every read and write of the database fails.
        if (migrated) db.Migrate();
        Scans = new ScanRepository(db);
        Settings = new SettingsRepository(db);
        Session = new ScanSession(new CoordinatorScanRunner(), Drives, Scans, Settings, new HistoryStatus(), new InlineDispatcher());
    }

    public TempTree Tree { get; } = new();
    public TreeDrives Drives { get; } = new();
    public ScanRepository Scans { get; }
    public SettingsRepository Settings { get; }
    public ScanSession Session { get; }

    public void Dispose() => Tree.Dispose();
}

/// <summary>Each root in <see cref="Roots"/> stands as one fixed drive.</summary>
internal sealed class TreeDrives : IDriveProvider
{
    public List<string> Roots { get; } = [];

    public Task<IReadOnlyList<DriveCard>> GetFixedDrivesAsync() => Task.FromResult<IReadOnlyList<DriveCard>>(
        Roots.Select(r => new DriveCard(r, null, "SSD", 0, 0, "", false)).ToList());
}

/// <summary>Records what the pages ask of the shell.</summary>
internal sealed class ShellLog : IShellActions
{
    public List<string> Opened { get; } = [];
    public List<string> Copied { get; } = [];
    public void OpenInExplorer(string path) => Opened.Add(path);
    public void CopyPath(string path) => Copied.Add(path);
}
