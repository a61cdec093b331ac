/*
 * Runs one scan of the fixed drives at a time and holds the state the UI binds to: drive cards,
 * per-root results, coalesced progress and an error text. StartAsync loads the drives, reads the
 * exclusions and hands the roots to the runner. On success it swaps in the new results, saves them
 * to history and refreshes the cards. Progress reports and per-root completions carry a generation
 * number, and any stale one is dropped, so a finished or cancelled run cannot touch the next.
 */
using System.IO;
using Lanvaria.Core.Common;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

public sealed class ScanSession
{
    public const string SaveFailedMessage = "L'historique n'a pas pu être enregistré ; le résultat reste affiché.";

    private static readonly TimeSpan DefaultFlushInterval = TimeSpan.FromMilliseconds(100);

    private readonly IScanRunner _runner;
    private readonly IDriveProvider _driveProvider;
    private readonly ScanRepository _scans;
    private readonly SettingsRepository _settings;
    private readonly HistoryStatus _history;
    private readonly IUiDispatcher _ui;
    private readonly TimeSpan _flushInterval;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Cached drive query shared by LoadDrivesAsync callers; it is reset on failure and replaced
    /// after a scan.
    /// </summary>
    private Task<IReadOnlyList<DriveCard>>? _drivesTask;
    /// <summary>
    /// 1 while a flush is scheduled but has not yet run, 0 otherwise; it is written both by
    /// progress reports and by the flush posted to the UI dispatcher.
    /// </summary>
    private int _flushPending;
    /// <summary>
    /// Bumped at each start and again at each end, so only callbacks tagged with the current value
    /// are honoured.
    /// </summary>
    private int _generation;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ScanProgress> _latest =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _completed = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<DriveCard> Drives { get; private set; } = [];
    public IReadOnlyList<ScanResult> Results { get; private set; } = [];
    public IReadOnlyDictionary<string, ScanProgress> Progress { get; private set; } = new Dictionary<string, ScanProgress>();
    public bool IsScanning { get; private set; }
    public bool IsFinishing { get; private set; }
    public string? Error { get; private set; }
    public bool HistoryAvailable => _history.IsAvailable;
    public event EventHandler? StateChanged;
    public event EventHandler? ProgressChanged;

    public ScanSession(IScanRunner runner, IDriveProvider driveProvider, ScanRepository scans,
        SettingsRepository settings, HistoryStatus history, IUiDispatcher ui, TimeSpan? flushInterval = null)
    {
        _runner = runner;
        _driveProvider = driveProvider;
        _scans = scans;
        _settings = settings;
        _history = history;
        _ui = ui;
        _flushInterval = flushInterval ?? DefaultFlushInterval;
    }

    public async Task<IReadOnlyList<DriveCard>> LoadDrivesAsync()
    {
        // The first caller starts the query; later callers await the same task until it fails or
        // is replaced.
        _drivesTask ??= _driveProvider.GetFixedDrivesAsync();
        IReadOnlyList<DriveCard> drives;
        // A failed query is forgotten, so the next call retries instead of rethrowing a cached
        // failure.
        try { drives = await _drivesTask; }
        catch (Exception) { _drivesTask = null; throw; }
        if (!ReferenceEquals(drives, Drives)) { Drives = drives; Raise(StateChanged); }
        return drives;
    }

    public async Task StartAsync()
    {
        // A second start while one runs is ignored; the running scan keeps its token and
        // generation.
        if (IsScanning) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        var generation = Interlocked.Increment(ref _generation);
        // A scan that fails or is cancelled leaves the previous results standing;
        // a scan that succeeds puts its own in their place.
        var previous = Results;
        var roots = new List<string>();
        _latest.Clear();
        _completed.Clear();
        Progress = new Dictionary<string, ScanProgress>();
        IsScanning = true;
        Error = null;
        Raise(StateChanged);
        try
        {
            var drives = await LoadDrivesAsync();
            if (drives.Count == 0)
            {
                Error = "Aucun disque fixe n'a été trouvé. Vérifie que tes disques sont connectés puis relance l'analyse.";
                return;
            }
            roots.AddRange(drives.Select(d => d.Root));
            // Exclusions are read on the thread pool; ReadExclusions falls back to an empty set
            // rather than failing the scan.
            var exclusions = await Task.Run(ReadExclusions);
            var sink = new Sink(this, generation);
            var result = await _runner.RunAsync(roots, exclusions, sink,
                // Raised from a worker thread; must land on the
                // same single thread as the progress and the completion write.
                r => _ui.Post(() => OnRootCompleted(r, generation)),
                cts.Token);
            var results = result;
            // A runner that returns after Cancel still ends in the cancelled branch, which
            // restores the previous results.
            cts.Token.ThrowIfCancellationRequested();
            // Past this point the scan is over: what is left is one local write.
            IsFinishing = true;
            Results = results;
            // The OnRootCompleted events may still be queued behind the post below.
            // They must find their root in the set, or the live list loses them for
            // good once Results is replaced.
            foreach (var r in results)
            {
                _completed.Add(r.Root);
            }
            Raise(StateChanged);
            if (_history.IsAvailable)
            {
                // History writes run off the UI thread; a failure only sets SaveFailedMessage, and
                // the new results stay.
                try { await Task.Run(() => { foreach (var r in results) _scans.Save(r); }); }
                catch (Exception) { Error = SaveFailedMessage; }
            }
            // Refresh the drive cards now that the scan is over.
            _drivesTask = _driveProvider.GetFixedDrivesAsync();
            try { await LoadDrivesAsync(); }
            catch (Exception) { /* the cards of this scan stand in the meantime */ }
        }
        catch (OperationCanceledException)
        {
            Withdraw(previous);
        }
        catch (Exception ex)
        {
            Withdraw(previous);
            // roots is still empty when loading the drives threw, so DescribeAsync then finds no
            // missing drive and gives the general read message.
            Error = await DescribeAsync(ex, roots);
        }
        finally
        {
            // Ending the generation here turns any flush or completion still queued from this run
            // into a no-op.
            Interlocked.Increment(ref _generation);
            _cts = null;
            cts.Dispose();
            IsFinishing = false;
            IsScanning = false;
            Raise(StateChanged);
        }
    }

    public void Cancel()
    {
        // Once the results are in place only the history write remains, and Cancel leaves it to
        // finish.
        if (IsFinishing) return;
        // The finally block may dispose the source between the null check and Cancel; that race is
        // absorbed here.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public bool IsRootCompleted(string root) => _completed.Contains(root);

    private void Withdraw(IReadOnlyList<ScanResult> previous)
    {
        // Puts back the list captured at start and forgets which roots finished, so
        // IsRootCompleted reports none of the abandoned run.
        Results = previous;
        _completed.Clear();
    }

    private async Task<string> DescribeAsync(Exception ex, IReadOnlyList<string> roots)
    {
        if (ex is IOException)
        {
            // Only unfinished roots are checked. With roots C:\ and E:\, C:\ done and E:\
            // unplugged, the message names E:\.
            var pending = roots.Where(r => !_completed.Contains(r)).ToList();
            var missing = await Task.Run(() =>
                pending.FirstOrDefault(r => !System.IO.Directory.Exists(r)));
            if (missing is not null)
                return $"Le disque {missing} n'est plus accessible. Vérifie qu'il est branché puis relance l'analyse.";
            return "La lecture d'un disque a échoué. Vérifie que tes disques sont branchés puis relance l'analyse.";
        }
        if (ex is UnauthorizedAccessException)
            return "Un dossier a refusé l'accès et l'analyse s'est arrêtée. Relance l'analyse ; si ça se reproduit, ajoute ce dossier aux exclusions.";
        return "L'analyse s'est arrêtée à cause d'une erreur inattendue. Relance l'analyse.";
    }

    private IReadOnlySet<string> ReadExclusions()
    {
        if (!_history.IsAvailable) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try { return _settings.Exclusions; }
        catch (Exception) { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    private void Raise(EventHandler? handler)
        => handler?.Invoke(this, EventArgs.Empty);

    private void OnRootCompleted(ScanResult result, int generation)
    {
        // Late messages from a cancelled run must not disturb the previous results.
        if (generation != Volatile.Read(ref _generation) || !IsScanning || IsFinishing) return;
        _completed.Add(result.Root);
        // Any earlier result for this root is replaced, then the list is ordered by each root's
        // position in Drives, with roots absent from Drives last. Example: Drives C:\, D:\;
        // Results holds D:\; C:\ completes, giving C:\ then D:\.
        var list = Results.Where(r => !string.Equals(r.Root, result.Root, StringComparison.OrdinalIgnoreCase)).ToList();
        list.Add(result);
        Results = list.OrderBy(r =>
        {
            for (var i = 0; i < Drives.Count; i++)
                if (string.Equals(Drives[i].Root, r.Root, StringComparison.OrdinalIgnoreCase)) return i;
            return int.MaxValue;
        }).ToList();
        Raise(StateChanged);
        // A root measured after the last tick must not show as still pending
        // for the remainder of the coalescing interval.
        Raise(ProgressChanged);
    }

    private void OnProgress(ScanProgress p, int generation)
    {
        // Late ticks from a cancelled run must not repaint the next scan.
        if (generation != Volatile.Read(ref _generation)) return;
        _latest[p.Root] = p;
        // Only the first report after a flush schedules another; later reports just overwrite
        // _latest, so Progress is replaced at most once per interval, 100 ms by default.
        if (Interlocked.Exchange(ref _flushPending, 1) == 1) return;
        Task.Delay(_flushInterval).ContinueWith(_ => _ui.Post(() => Flush(generation)),
            TaskScheduler.Default);
    }

    private void Flush(int generation)
    {
        // Cleared before the checks, so a later report can schedule the next flush even when this
        // one is dropped.
        Volatile.Write(ref _flushPending, 0);
        if (generation != Volatile.Read(ref _generation) || !IsScanning) return;
        Progress = new Dictionary<string, ScanProgress>(_latest, StringComparer.OrdinalIgnoreCase);
        Raise(ProgressChanged);
    }

    /// <summary>
    /// Progress adapter handed to the runner; it stamps every report with the generation of the
    /// scan that created it.
    /// </summary>
    private sealed class Sink : IProgress<ScanProgress>
    {
        private readonly ScanSession _owner;
        private readonly int _generation;

        public Sink(ScanSession owner, int generation)
        {
            _owner = owner;
            _generation = generation;
        }

        public void Report(ScanProgress value) => _owner.OnProgress(value, _generation);
    }
}
