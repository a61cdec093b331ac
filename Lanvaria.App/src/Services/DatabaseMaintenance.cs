namespace Lanvaria.App.Services;

using Lanvaria.Core.Storage;

/// <summary>
/// VACUUM on the database file, attempted once per process, when the thresholds say the file holds
/// enough free pages to be worth it.
///
/// VACUUM rewrites the file under its own exclusive lock for the whole duration, so it is skipped
/// whenever something else is busy.
/// </summary>
public sealed class DatabaseMaintenance
{
    private readonly LanvariaDb _db;
    private readonly Func<bool> _busy;
    private readonly CrashLog _log;
    private readonly Func<long, long, long, bool> _shouldVacuum;
    private readonly Action _vacuum;

    /// <summary>Once per process, whatever the answer was.</summary>
    private int _attempted;

    public DatabaseMaintenance(
        LanvariaDb db, Func<bool> busy, CrashLog log,
        Func<long, long, long, bool>? shouldVacuum = null, Action? vacuum = null)
    {
        _db = db;
        _busy = busy;
        _log = log;
        // Null arguments fall back to the database's own threshold test and VACUUM.
        _shouldVacuum = shouldVacuum ?? LanvariaDb.ShouldVacuum;
        _vacuum = vacuum ?? db.Vacuum;
    }

    /// <summary>
    /// True when a VACUUM ran. Never throws: a failure is written to the crash log and reported as
    /// no VACUUM.
    /// </summary>
    public bool TryVacuum()
    {
        try
        {
            if (_busy()) return false;
            // The busy check comes first, so a call made while busy leaves the single attempt for
            // later. Once past the flag, any outcome, a failure included, uses it up.
            if (Interlocked.Exchange(ref _attempted, 1) != 0) return false;

            var (freelist, pages, pageSize) = _db.ReadFreeSpace();
            if (!_shouldVacuum(freelist, pages, pageSize)) return false;

            // Work may have started while the thresholds were read: check again just before.
            if (_busy()) return false;

            _vacuum();
            return true;
        }
        catch (Exception e)
        {
            _log.Write("Compactage de la base", e);
            return false;
        }
    }
}
