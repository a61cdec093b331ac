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
