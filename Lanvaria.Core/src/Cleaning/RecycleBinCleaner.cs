using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.Core.Cleaning;

/// <summary>Empties the Recycle Bin of each given drive and journals the outcome.</summary>
public sealed class RecycleBinCleaner
{
    private readonly IRecycleBinShell _shell;
    private readonly JournalRepository _journal;

    /// <summary>The seam of the disk-space probe, defaulted so the constructor's contract is
    /// unchanged for every caller; a test injects a recording double in its place.</summary>
    private readonly Func<string, long?> _free;

    public RecycleBinCleaner(IRecycleBinShell shell, JournalRepository journal, Func<string, long?>? freeSpace = null)
    {
        _shell = shell; _journal = journal; _free = freeSpace ?? CleanExecutor.DefaultFreeSpace;
    }

    /// <summary>Runs on the thread pool: the shell emptying and the drive probes block.</summary>
    public Task<CleanReport> EmptyRecycleBinAsync(IEnumerable<string> driveRoots, CancellationToken ct) => Task.Run(() => Empty(driveRoots, ct));

    /// <summary>A failed result for the bin of one drive, reported as an I/O error.</summary>
    private static CleanEntryResult Failed(string root, string error)
        => new("Corbeille de " + root, 0L, DeleteMethod.Permanent, false, false, error) { Failure = CleanFailure.IoError };

    private CleanReport Empty(IEnumerable<string> driveRoots, CancellationToken ct)
    {
        var results = new List<CleanEntryResult>();
        // Only roots whose bin has content are counted; an already-empty bin is not a result.
        var nonEmpty = new List<(string Root, long Size)>();
        // Case-insensitive, so "c:" and "C:\" normalise to one root and that drive is queried and
        // emptied only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in driveRoots ?? Array.Empty<string>())
        {
            var root = NormalizeRoot(raw);
            // An invalid entry gets its own failure result and is never deduplicated; a null entry
            // is labelled with an empty root.
            if (root is null) { results.Add(Failed(raw ?? "", "Lecteur invalide : seule une racine comme C:\\ est acceptée.")); continue; }
            if (!seen.Add(root)) continue;
            RecycleBinQuery q;
            // A throwing query is treated like a refused read, so it is reported below instead of
            // aborting the other drives.
            try { q = _shell.Query(root); } catch (Exception) { q = new RecycleBinQuery(false, 0, 0); }
            // A read the shell itself refused is not "empty": it is reported as a failure so the drive that was not cleaned leaves a trace.
            if (!q.Ok) { results.Add(Failed(root, "Impossible de lire la corbeille de " + root)); continue; }
            if (q.Items > 0 || q.Size > 0) nonEmpty.Add((root, q.Size));
        }
        var planned = Saturating.Sum(nonEmpty.Select(t => t.Size));
        // Free space is probed before the journal opens and before any emptying, and only for the
        // roots that will be emptied.
        var measurable = nonEmpty.ToDictionary(t => t.Root, t => SafeFree(t.Root), StringComparer.OrdinalIgnoreCase);

        long? opId = null;
        string? journalError = null;
        // A journal that cannot start does not stop the cleaning; the error is carried in the
        // report.
        try { opId = _journal.BeginOperation("recycle-bin", "Vider la corbeille", planned, DateTime.UtcNow); }
        catch (Exception ex) { journalError = CleanExecutor.JournalFailure(ex); }

        var cancelled = false;
        var unlogged = new List<CleanEntryResult>();
        foreach (var (root, size) in nonEmpty)
        {
            // Checked only between the whole-drive emptyings: a single emptying can be long, and bailing earlier would leave a result half an emptying.
            if (ct.IsCancellationRequested) { cancelled = true; break; }
            int hr;
            // An exception without an HResult is mapped to a negative code, so the test below
            // still reports it as a failure.
            try { hr = _shell.Empty(root); } catch (Exception ex) { hr = ex.HResult == 0 ? unchecked((int)0x80004005) : ex.HResult; }
            // Any non-negative HRESULT counts as success, not just zero.
            results.Add(hr >= 0
                ? new CleanEntryResult("Corbeille de " + root, size, DeleteMethod.Permanent, true, false, null)
                : Failed(root, $"Windows n'a pas pu vider la corbeille (code 0x{hr:X8})."));
        }

        if (opId is long so)
        {
            // Every result goes in one batch, including invalid and unreadable drives, each
            // stamped at logging time; if the batch fails, all of them count as unlogged.
            try { _journal.LogBatch(so, results.Select(e => (e, DateTime.UtcNow)).ToList()); }
            catch (Exception ex) { journalError ??= CleanExecutor.JournalFailure(ex); unlogged.AddRange(results); }
        }
        else unlogged.AddRange(results);

        // Free space is measured again on the same roots as before the emptying.
        var survived = measurable.Keys.ToDictionary(
            k => k,
            k => SafeFree(k),
            StringComparer.OrdinalIgnoreCase);
        var (before, after, measured) = CleanExecutor.SumFree(measurable, survived);
        if (opId is long eo)
        {
            // Before and after free space are recorded only when they were measured.
            try { _journal.EndOperation(eo, measured ? before : null, measured ? after : null); }
            catch (Exception ex) { journalError ??= CleanExecutor.JournalFailure(ex); }
        }

        return new CleanReport(planned, before, after, 0L, results)
        { FreeSpaceMeasured = measured, Method = DeleteMethod.Permanent, Cancelled = cancelled,
          JournalError = journalError, UnloggedEntries = unlogged, OperationId = opId };
    }

    private long? SafeFree(string root)
    {
        try { return _free(root); }
        catch (Exception) { return null; } // an unobservable free space reads as unknown, never as a false zero
    }

    /// <summary>"C:" or "C:\..." to "C:\"; null when it is not a drive root (SHEmptyRecycleBin only accepts roots).</summary>
    private static string? NormalizeRoot(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var t = raw.Trim();
        // Only "X:", "X:\" or "X:/" pass; a longer path such as "C:\Windows" is rejected, because
        // the length must be 2 or 3.
        if (t.Length is < 2 or > 3 || !char.IsAsciiLetter(t[0]) || t[1] != ':') return null;
        if (t.Length == 3 && t[2] is not ('\\' or '/')) return null;
        // Always an upper-case letter plus a backslash, e.g. " d:/ " becomes "D:\".
        return char.ToUpperInvariant(t[0]) + ":\\";
    }
}
