using System.Diagnostics;
using System.Text.Json.Serialization;
using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Executes one confirmed <see cref="CleanPlan"/>: every permitted item is re-checked through the
/// <see cref="PathGuard"/> and handed to the <see cref="SafeTreeWalker"/>, which empties a folder's
/// contents or removes the item itself, and every outcome is recorded.
/// </summary>
/// <remarks>
/// <para>A folder marked <see cref="CleanItem.ContentsOnly"/> is checked with
/// <see cref="PathGuard.MayEmpty"/>; every other item with <see cref="PathGuard.IsProtected"/>,
/// except that a <c>vieux-installeurs</c> plan may still name an installer that
/// <see cref="PathGuard.MayRecycleOldInstaller"/> accepts.</para>
///
/// <para>The method the plan names is the one every item uses. When that method is unavailable
/// (for example the Recycle Bin), every item is recorded as failed and nothing is removed. A
/// cancelled run stops at the next item boundary or inside an item, and what was already removed
/// stands.</para>
///
/// <para>When a journal is given, an operation row is opened before the first item, every entry is
/// logged in chunks as the walk proceeds, and the row is closed with the free-space readings once
/// the work is done. A journal failure is reported, never thrown.</para>
///
/// <para>Free space is read on every volume the plan touches before the work and after it; the
/// report carries both totals, and says whether they were measured.</para>
/// </remarks>
public sealed class CleanExecutor
{
    /// <summary>
    /// The minimum time between two progress reports: never more than ten per second however many
    /// items are processed, skipping a report rather than queuing one.
    /// </summary>
    private const long ReportIntervalMs = 100;

    private readonly PathGuard _guard;
    private readonly JournalRepository? _journal;
    private readonly Func<DeleteMethod, IDeleter> _deleters;
    private readonly Func<string, long?> _free;

    /// <summary>
    /// The reason reported for an item whose final pre‑deletion check could not be completed.
    /// </summary>
    /// <remarks>
    /// The plan and this final check are built from two snapshots taken at different times, so an
    /// item that has become unreachable in between must never be deleted on the strength of the
    /// earlier one.
    /// </remarks>
    public const string BeforeItemFailed =
        "Vérification impossible juste avant la suppression : laissé en place.";

    /// <summary>
    /// The failed and freed results are written to the journal this many at a time.
    /// </summary>
    /// <remarks>
    /// One transaction per chunk — never one per row over a very large tree, and not one for the
    /// whole run either. <c>internal</c> so the tests can shrink it, which is the only way to
    /// exercise a failure between chunks.
    /// </remarks>
    internal int JournalChunk { get; set; } = 500;

    /// <summary>
    /// Runs just before the walker's final open attempt. <c>internal</c>, for tests only.
    /// </summary>
    internal Action<string>? BeforeOpen { get; set; }

    /// <summary>
    /// The tag reader handed to the <see cref="SafeTreeWalker"/>. <c>internal</c>, for tests only.
    /// </summary>
    internal Func<string, TagInfo, TagInfo> TagReader { get; set; } = Uninstall.Uninstaller.ReadTag;

    /// <summary>
    /// Runs immediately before one of the walker's permanent removals. <c>internal</c>, for tests
    /// only.
    /// </summary>
    internal Action<string>? BeforeRemove { get; set; }

    /// <summary>
    /// The default deleter for a method: the Recycle Bin for the reversible method, permanent
    /// deletion for the other.
    /// </summary>
    public static IDeleter DefaultDeleters(DeleteMethod method) =>
        method == DeleteMethod.Permanent
            ? new PermanentDeleter()
            : new RecycleBinDeleter(unknownCapacityThreshold: 1024L * 1024 * 1024);

    /// <summary>
    /// The default free‑space probe: <c>DriveInfo.AvailableFreeSpace</c>, the free space available
    /// to the user running the sweep. <see langword="null"/> when the volume cannot be queried,
    /// because a missing reading must degrade the report, never abort the run.
    /// </summary>
    public static long? DefaultFreeSpace(string root)
    {
        // The DriveInfo constructor throws for a root it cannot parse, and AvailableFreeSpace
        // throws for a drive that is not ready. Both cases become a missing reading.
        try { return new DriveInfo(root).AvailableFreeSpace; }
        catch { return null; }
    }

    public CleanExecutor(PathGuard guard, JournalRepository? journal = null) : this(guard, journal, DefaultDeleters, DefaultFreeSpace) { }

    /// <summary>
    /// The constructor with its own deleters and free‑space probe injected. The probe returns the
    /// free space available to the user, the same figure <see cref="DefaultFreeSpace"/> reports; an
    /// unreadable volume is <see langword="null"/>, and a probe that throws is treated the same way.
    /// </summary>
    public CleanExecutor(PathGuard guard, JournalRepository? journal, Func<DeleteMethod, IDeleter> deleters, Func<string, long?> free)
    {
        _guard = guard;
        _journal = journal;
        _deleters = deleters;
        _free = free;
    }

    /// <summary>
    /// The message a journal write failure is reported under. The operation is already done by the
    /// time a journal write fails, so the failure is reported, and the run is not interrupted.
    /// </summary>
    internal static string JournalFailure(Exception ex) =>
        "Le journal n'a pas pu enregistrer toutes les suppressions : " + ex.Message;

    /// <summary>
    /// The combined free space on the volumes both readings were taken on, and whether there was at
    /// least one. A volume whose reading is missing on either side is left out of <i>both</i>
    /// totals rather than zeroed: a blank reading is not a measured loss of room. Saturating all the
    /// same.
    /// </summary>
    internal static (long before, long after, bool Measured) SumFree(
        IReadOnlyDictionary<string, long?> before, IReadOnlyDictionary<string, long?> after)
    {
        long freeBefore = 0, freeAfter = 0;
        var any = false;
        foreach (var (root, b) in before)
        {
            // A volume counts only when both readings are present. With C:\ at 10 GB before and
            // unreadable after, C:\ adds to neither total, so the report does not show 10 GB lost.
            if (b is not { } b1 || !after.TryGetValue(root, out var a) || a is not { } a1) continue;
            freeBefore = Saturating.Add(freeBefore, b1);
            freeAfter = Saturating.Add(freeAfter, a1);
            any = true;
        }
        return (freeBefore, freeAfter, any);
    }

    /// <summary>
    /// Executes <paramref name="plan"/> in the background on a pool thread and reports completion
    /// through the returned task. <paramref name="progress"/> receives a monotonically
    /// non-decreasing value in [0, 1]; cancelling <paramref name="ct"/> stops the run at the next
    /// item boundary exactly as it stops one <i>within</i> an item. What was done before the
    /// cancellation stands — nothing already removed is restored — and the result reports
    /// <see cref="CleanReport.Cancelled"/>.
    /// </summary>
    public Task<CleanReport> ExecuteAsync(
        CleanPlan plan, IProgress<double>? progress, CancellationToken ct) =>
        ExecuteAsync(plan, beforeItem: null, progress, ct);

    /// <summary>
    /// Like the overload above, with a final check run for each item the plan would remove:
    /// <c>null</c> lets it be removed, otherwise the message the report shows instead. Items the plan
    /// already refuses are not passed to it. Invoked on the pool thread doing the work, and a throw
    /// is reported as the <see cref="BeforeItemFailed"/> refusal.
    /// </summary>
    public Task<CleanReport> ExecuteAsync(
        CleanPlan plan, Func<CleanItem, string?>? beforeItem,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Checked before Task.Run, so a null plan throws to the caller at once instead of faulting
        // the returned task.
        ArgumentNullException.ThrowIfNull(plan);
        // On the pool thread, on purpose: the readings belong on the thread the removals run on,
        // not on the one awaiting them.
        return Task.Run(() => new Session(this, plan, beforeItem, progress, ct).Run(), CancellationToken.None);
    }

    /// <summary>
    /// One execution and everything it mutates, kept in a class of its own so each pass can be a
    /// method instead of a lambda inside the run.
    /// </summary>
    private sealed class Session(CleanExecutor owner, CleanPlan plan, Func<CleanItem, string?>? beforeItem,
        IProgress<double>? progress, CancellationToken ct)
    {
        private readonly PathGuard _guard = owner._guard;
        private readonly List<CleanEntryResult> _entries = new();
        /// <summary>
        /// Each entry keeps the time it was recorded, not the time its chunk is written.
        /// </summary>
        private readonly List<(CleanEntryResult Entry, DateTime At)> _pending = new();
        private readonly List<CleanEntryResult> _unlogged = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private DeleteMethod Method => plan.Method;

        private long? _opId;
        private string? _journalError;
        private long _lockedBytes, _deniedBytes;
        private long _doneBytes, _estimated;
        /// <summary>
        /// Starts below zero so the first value, even 0, is forwarded.
        /// </summary>
        private double _lastProgress = -1;
        /// <summary>
        /// Set one interval in the past so a non-forced report at time 0 already passes: 0 - (-100)
        /// = 100, which is not below the interval.
        /// </summary>
        private long _lastReport = -ReportIntervalMs;
        private bool _cancelled;

        /// <summary>
        /// Runs on the pool thread started by <see cref="ExecuteAsync(CleanPlan, Func{CleanItem, string?}?, IProgress{double}?, CancellationToken)"/>,
        /// so the Restart Manager query and every free‑space reading are taken there. An unexpected
        /// failure ends the run with an entry saying so; the journal is still flushed and closed.
        /// </summary>
        public CleanReport Run()
        {
            var items = new List<CleanItem>();
            IReadOnlyList<string> running = Array.Empty<string>();
            var volumes = new List<string>();
            // Case-insensitive, like the list of roots, so "c:\" and "C:\" look up the same
            // reading.
            var before = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // A null item list runs as an empty plan. The items are copied once, before
                // anything else reads them.
                items = plan.Items?.ToList() ?? new List<CleanItem>();
                // Refused and null items are left out, so the estimate matches
                // CleanPlan.TotalBytes and progress is measured only against what may be removed.
                _estimated = Saturating.Sum(items.Where(i => i is not null && i.Refusal is null).Select(i => i.SizeOnDisk));

                try { running = ProcessGuard.Running(plan.ProcessesToClose ?? Array.Empty<string>()); }
                catch { /* the warning is advisory; a failed restart‑manager query must not stop the clean */ }

                volumes = Volumes(items);
                // Taken before the journal row is opened and before any removal, so these readings
                // describe the disk as the plan found it.
                foreach (var root in volumes) before[root] = SafeFree(root);

                // Opened before anything is removed, so an early abort or cancellation still leaves an
                // unfinished row. A locked database must not orphan the deletions: the clean proceeds
                // untracked and the report carries the journal error.
                if (owner._journal is { } j)
                {
                    // A null kind or title is journalled as an empty string rather than failing
                    // the row.
                    try { _opId = j.BeginOperation(plan.Kind ?? "", plan.Title ?? "", _estimated, DateTime.UtcNow); }
                    catch (Exception ex) { _journalError = JournalFailure(ex); }
                }

                IDeleter? deleter = null;
                string? unavailable = null;
                // A factory that throws is treated like a deleter that reports itself unavailable,
                // so every item is then recorded as failed.
                try { deleter = owner._deleters(Method); unavailable = deleter.UnavailableReason; }
                catch (Exception ex) { unavailable = "Méthode de suppression indisponible : " + ex.Message; }

                for (var i = 0; i < items.Count; i++)
                {
                    // Checked before each item, so a cancellation between items removes nothing
                    // further. Items not reached get no entry.
                    if (ct.IsCancellationRequested) { _cancelled = true; break; }
                    var item = items[i];
                    if (item is null) { Add(Fail("", CleanFailure.Unexpected, "Élément de plan invalide.")); continue; }
                    // Comes before the refusal check, so with no usable method even an item the
                    // plan refuses is reported as RecycleBinUnavailable.
                    if (deleter is null || unavailable is not null)
                    {
                        Add(Fail(item.Path ?? "", CleanFailure.RecycleBinUnavailable, unavailable ?? "Méthode indisponible."));
                        continue;
                    }
                    // The final check, just before the removal — and only for what the plan would
                    // remove. A plan's refusal already explains why nothing was offered there.
                    if (item.Refusal is null && beforeItem is not null)
                    {
                        string? refusal;
                        try { refusal = beforeItem(item); }
                        catch (Exception) { refusal = BeforeItemFailed; }
                        // A refusal from the final check is recorded like a guard refusal, under
                        // CleanFailure.Protected.
                        if (refusal is not null) { Add(Fail(item.Path ?? "", CleanFailure.Protected, refusal)); continue; }
                    }

                    // An unexpected failure is recorded against this item only, and the loop moves
                    // on to the next one.
                    try { ProcessItem(item, deleter); }
                    catch (Exception ex) { Add(Fail(item.Path ?? "", CleanFailure.Unexpected,
                        "Erreur inattendue : " + ex.Message)); }
                    // The walker stopped inside this item, so the boundary report is skipped and
                    // the bar does not advance for unfinished work.
                    if (_cancelled) break;
                    // Item-count fraction: 2 of 3 items gives 0.667. When the byte-based value
                    // posted from Add is already higher, Report drops this one.
                    Report((double)(i + 1) / items.Count, force: true);
                }
            }
            catch (Exception ex)
            {
                // Reached only for a failure outside the per-item handlers, such as computing the
                // volumes. The entry has no path.
                Add(Fail("", CleanFailure.Unexpected, "Nettoyage interrompu par une erreur inattendue : " + ex.Message));
            }

            // Must come before EndOperation so the row is closed only after its entries are
            // written. It runs even after a cancellation or an unexpected error.
            Flush();

            var after = new Dictionary<string, long?>(StringComparer.OrdinalIgnoreCase);
            // Read after every run, cancelled or not, so a partial clean still reports what it
            // freed.
            foreach (var root in volumes) after[root] = SafeFree(root);
            var (freeBefore, freeAfter, measured) = SumFree(before, after);
            // The operation row is closed only after the pending entries have been flushed.
            if (_opId is { } opId && owner._journal is { } jr)
            {
                // When no volume was measured on both sides, the row stores no readings rather
                // than two zeros.
                try { jr.EndOperation(opId, measured ? freeBefore : null, measured ? freeAfter : null); }
                catch (Exception ex) { _journalError ??= JournalFailure(ex); }
            }

            // A cancelled run does not post 1.0, so the bar does not claim completion.
            if (!_cancelled) Report(1.0, force: true);

            // The lists are copied, so the report shares none of them with the session.
            return new CleanReport(_estimated, freeBefore, freeAfter, _lockedBytes, _entries.ToList())
            {
                FreeSpaceMeasured = measured,
                Method = Method,
                Cancelled = _cancelled,
                DeniedBytes = _deniedBytes,
                RunningProcessesAtStart = running,
                JournalError = _journalError,
                UnloggedEntries = _unlogged.ToList(),
                OperationId = _opId,
            };
        }

        /// <summary>
        /// One volume's free space, or <see langword="null"/> when the probe throws: a probe that
        /// throws must never abort a run whose removals have already been done.
        /// </summary>
        private long? SafeFree(string root)
        {
            try { return owner._free(root); }
            catch { return null; }
        }

        /// <summary>
        /// Every volume the plan could free anything on, judged by the same rule that lets an item
        /// be removed. Items the plan already refuses and paths that cannot be rooted are skipped;
        /// the final per-item check is not applied here.
        /// </summary>
        private List<string> Volumes(List<CleanItem> items)
        {
            var volumes = new List<string>();
            foreach (var item in items)
            {
                var path = item?.Path;
                // Uses the same rule as ProcessItem's first check, so a volume is read only when
                // something on it may actually be removed.
                if (path is null || item!.Refusal is not null || !Allowed(item!, path, out _)) continue;
                string root;
                // A path GetFullPath rejects contributes no volume. The item loop records that
                // item as an unexpected error.
                try { root = Path.GetPathRoot(Path.GetFullPath(path))!; }
                catch { continue; }
                // Duplicates are compared case-insensitively, so each drive is read once.
                if (!string.IsNullOrEmpty(root) && !volumes.Contains(root, StringComparer.OrdinalIgnoreCase)) volumes.Add(root);
            }
            return volumes;
        }

        /// <summary>
        /// Whether the guard lets this item be removed: <c>MayEmpty</c> for a folder whose contents
        /// are emptied, otherwise <c>IsProtected</c>, with the old-installer exemption of
        /// <see cref="CleanPlan.IsOldInstallerExemption"/>.
        /// </summary>
        private bool Allowed(CleanItem item, string path, out string reason)
        {
            // ContentsOnly counts only on a folder. A file marked ContentsOnly is judged by
            // IsProtected like any other item.
            if (item.IsDirectory && item.ContentsOnly)
                return _guard.MayEmpty(path, out reason);
            if (_guard.IsProtected(path, out reason))
                return CleanPlan.IsOldInstallerExemption(_guard, item with { Path = path }, plan.Kind, plan.Method, plan.RequiresAdmin);
            return true;
        }

        private void ProcessItem(CleanItem item, IDeleter deleter)
        {
            var path = item.Path ?? "";

            // Plan-recorded refusals are honoured here — nothing is removed under them.
            if (item.Refusal is not null) { Add(Fail(path, CleanFailure.Protected, item.Refusal)); return; }

            // The plan-time rules are re-checked: the guard must permit the item.
            if (!Allowed(item, path, out var why))
            { Add(Fail(path, CleanFailure.Protected, CleanMessages.Protected(why!))); return; }

            // Checked again on the fully normalized path, so a relative or differently spelled path
            // cannot slip past the guard.
            var fullPath = Path.GetFullPath(path);
            // Trailing separators are dropped so "C:\Temp\" and "C:\Temp" are checked alike. A
            // three-character root such as "C:\" keeps its backslash, because "C:" alone means the
            // current folder on that drive.
            fullPath = fullPath.Length > 3 ? fullPath.TrimEnd('\\') : fullPath;
            if (!Allowed(item, fullPath, out why))
            { Add(Fail(path, CleanFailure.Protected, CleanMessages.Protected(why!))); return; }

            // The file-by-file work — reparse points, deleters, error codes — lives in SafeTreeWalker.
            var walker = new SafeTreeWalker(_guard, deleter, Method, Add, ct)
            { BeforeOpen = owner.BeforeOpen, BeforeRemove = owner.BeforeRemove, TagReader = owner.TagReader };
            // The walker gets the normalized path the guard just approved, while the executor's
            // own failure entries keep the plan's spelling.
            walker.CleanItem(fullPath, item.IsDirectory, item.ContentsOnly);
            if (walker.Cancelled) _cancelled = true;
        }

        /// <summary>
        /// For a removal the executor rejected before the walker ran (an unavailable deleter, a
        /// refusal, a path that failed the final check, an unexpected error).
        /// </summary>
        private CleanEntryResult Fail(string path, CleanFailure failure, string error) =>
            new(path, 0, Method, false, false, error) { Failure = failure };

        private void Add(CleanEntryResult e)
        {
            _entries.Add(e);
            _pending.Add((e, DateTime.UtcNow));
            if (e.Locked) _lockedBytes = Saturating.Add(_lockedBytes, e.Size);
            if (e.Failure == CleanFailure.AccessDenied) _deniedBytes = Saturating.Add(_deniedBytes, e.Size);
            // Every entry's size counts as done, failures included, so progress tracks bytes dealt
            // with, not bytes freed. The executor's own failures carry 0 bytes.
            _doneBytes = Saturating.Add(_doneBytes, e.Size);
            // A full chunk is written at once.
            if (_pending.Count >= owner.JournalChunk) Flush();

            // With an estimate of 0 there is no byte fraction, and only the item-boundary reports
            // move the bar.
            if (_estimated > 0)
                Report(Math.Min(1.0, (double)_doneBytes / _estimated), force: false);
        }

        /// <summary>
        /// Writes whatever has accumulated in one transaction, and never lets a write failure reach
        /// the caller: the removals are already on disk, only the log of them is not.
        /// </summary>
        /// <remarks>
        /// When the operation row could not be opened, or the write fails, the entries are reported
        /// as unlogged instead.
        /// </remarks>
        private void Flush()
        {
            if (_pending.Count == 0) return;
            var journal = owner._journal;
            // Without a journal the entries are dropped, and none is reported as unlogged.
            if (journal is null) { _pending.Clear(); return; }
            // When the row never opened, every entry of this and each later chunk goes to the
            // unlogged list.
            if (_opId is not { } opId) { _unlogged.AddRange(_pending.Select(p => p.Entry)); _pending.Clear(); return; }

            // A copy is passed because the pending list is cleared right after.
            try { journal.LogBatch(opId, _pending.ToList()); }
            catch (Exception ex)
            {
                _journalError ??= JournalFailure(ex);
                _unlogged.AddRange(_pending.Select(p => p.Entry));
            }
            // Cleared on failure too. A failed chunk is reported as unlogged and never retried, so
            // it does not hold back later chunks.
            _pending.Clear();
        }

        /// <summary>
        /// Posts one progress value. Faster than ten a second is never worth a UI dispatch each,
        /// and a lower value is not forwarded, so the bar never steps backwards.
        /// </summary>
        /// <remarks>
        /// <c>force</c> skips the interval check; it is used at item boundaries and at the end.
        /// </remarks>
        private void Report(double value, bool force)
        {
            if (progress is null) return;
            var now = _clock.ElapsedMilliseconds;
            // force bypasses only the interval. The no-going-back check below still applies.
            if (!force && now - _lastReport < ReportIntervalMs) return;
            value = Math.Clamp(value, 0, 1);
            // A lower value neither posts nor resets the interval timer.
            if (value < _lastProgress) return;
            _lastProgress = value; _lastReport = now;
            // A throwing progress handler must not abort the removals.
            try { progress.Report(value); } catch { }
        }
    }
}
