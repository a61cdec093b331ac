using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvaria.App.Services;

/// <summary>
/// How the <c>Tout analyser</c> run ended, told apart from the reports that a single page analysis
/// produces: it ran, the user stopped it, or nothing was started because a cleaning is running.
/// </summary>
public enum GlobalAnalysisEnd { Finished, Cancelled, Refused }

/// <summary>
/// What the console shows once <c>Tout analyser</c> is over.
///
/// <see cref="Message"/> is the ready text for the status bar.
/// </summary>
/// <param name="NotCompleted">Titles, in sidebar order, of the finished analyses that produced nothing.</param>
public sealed record GlobalAnalysisReport(GlobalAnalysisEnd End, IReadOnlyList<string> NotCompleted,
    int Done, int Total, string Message);

/// <summary>
/// Runs, in a deterministic order, the analyses of every console page that can produce a report,
/// and publishes what is being done and how far it has got.
///
/// The analyses run one section after the next: analyses from a same section run together.
/// </summary>
public sealed class GlobalAnalysis
{
    public const string AllDoneMessage = "Terminé, toutes les pages sont à jour.";

    public const string CleaningRunningMessage = "Un nettoyage est en cours : attends qu'il soit terminé, puis relance l'analyse.";

    private readonly IReadOnlyList<IReadOnlyList<IPageAnalysis>> _stages;
    private readonly IReadOnlyList<IPageAnalysis> _all;
    private readonly Func<bool> _isCleaning;
    private readonly object _gate = new();

    private StepState[] _states;
    private CancellationTokenSource? _cts;
    private Task<GlobalAnalysisReport>? _running;

    public GlobalAnalysis(IReadOnlyList<IReadOnlyList<IPageAnalysis>> stages, Func<bool> isCleaning)
    {
        _stages = stages;
        // The flattened order fixes every step's index into _states, the outcomes and the progress
        // text, and the order of the NotCompleted titles.
        _all = stages.SelectMany(s => s).ToList();
        _isCleaning = isCleaning;
        _states = new StepState[_all.Count];
    }

    /// <summary>
    /// Starts, or resumes watching, the shared disk scan of any other page: the global analysis only
    /// ever follows that one scan, it never starts a second one of its own over the same disks.
    /// </summary>
    public static IPageAnalysis ForDiskScan(ScanSession session) =>
        new PageAnalysis("Disques", "Analyse des disques…", ct => DiskScanAsync(session, ct));

    public bool IsRunning { get; private set; }

    public int Total => _all.Count;

    public double ProgressPercent { get; private set; }

    public string ProgressText { get; private set; } = "";

    /// <summary>What the console should say about the last run, once there has been one.</summary>
    public GlobalAnalysisReport? LastReport { get; private set; }

    /// <summary>Raised whenever any of the properties above changes.</summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Runs every analysis, one section at a time, and tells the outcome.
    ///
    /// Calling it while a run is already going returns that same run instead of starting a second one.
    /// While a cleaning is running, nothing is started and the refusal is reported at once.
    /// </summary>
    public Task<GlobalAnalysisReport> RunAsync()
    {
        // Only an unfinished run is shared; once it completes, the next call starts a fresh one.
        if (_running is { IsCompleted: false } pending) return pending;

        // Checked after the pending test, so a run already going is still returned while a
        // cleaning runs.
        if (_isCleaning())
        {
            var refused = new GlobalAnalysisReport(GlobalAnalysisEnd.Refused, [], 0, Total, CleaningRunningMessage);
            LastReport = refused;
            Raise();
            return Task.FromResult(refused);
        }

        return _running = RunCoreAsync();
    }

    /// <summary>
    /// Cancels the run in progress. Has no effect without a run in progress.
    /// </summary>
    public void Cancel()
    {
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { } // The run finished between the button handler and this call.
    }

    private async Task<GlobalAnalysisReport> RunCoreAsync()
    {
        // Assigned before the first await, so Cancel can reach a run that has only just started.
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;

        var outcomes = new PageAnalysisOutcome?[_all.Count];
        // A fresh array keeps the counts of the previous run out of this run's progress.
        lock (_gate) _states = new StepState[_all.Count];

        // Must be set before any step starts, because SetState drops updates while IsRunning is
        // false.
        IsRunning = true;
        ProgressPercent = 0;
        // Progress(0) would index past an empty list.
        ProgressText = _all.Count > 0 ? Progress(0) : "";
        Raise();

        try
        {
            var offset = 0;
            foreach (var stage in _stages)
            {
                var first = offset;
                offset += stage.Count;
                if (ct.IsCancellationRequested) break;

                // ToList starts every step of the section before any is awaited, so they run
                // together; first + p maps the position inside the section to the flattened index.
                var tasks = stage.Select((step, p) => RunStepAsync(step, first + p, ct)).ToList();
                for (var k = 0; k < tasks.Count; k++)
                {
                    // WaitAsync lets a cancel stop the wait even for a step that ignores the
                    // token; that step is recorded Cancelled, and later sections never start.
                    try { outcomes[first + k] = await tasks[k].WaitAsync(ct); }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        outcomes[first + k] = PageAnalysisOutcome.Cancelled;
                    }
                }
            }
        }
        finally
        {
            // Cleared before disposal so a later Cancel finds nothing to cancel.
            _cts = null;
            cts.Dispose();
        }

        var cancelled = ct.IsCancellationRequested;
        var done = outcomes.Count(o => o == PageAnalysisOutcome.Done);
        // Steps that never started have no outcome and are left out. After a cancel, steps
        // cancelled by it are left out too, while failures are still listed.
        var notCompleted = _all
            .Where((_, i) => outcomes[i] is { } o && o != PageAnalysisOutcome.Done && !(cancelled && o == PageAnalysisOutcome.Cancelled))
            .Select(s => s.Title)
            .ToList();

        var report = new GlobalAnalysisReport(
            cancelled ? GlobalAnalysisEnd.Cancelled : GlobalAnalysisEnd.Finished,
            notCompleted,
            done,
            Total,
            cancelled ? CancelledMessage(done, Total) : CompletedMessage(notCompleted));

        IsRunning = false;
        // After a cancel the bar stays where it stopped; otherwise it reaches 100 even when some
        // analyses failed.
        if (!cancelled) ProgressPercent = 100;
        LastReport = report;
        Raise();
        return report;
    }

    private async Task<PageAnalysisOutcome> RunStepAsync(IPageAnalysis step, int index, CancellationToken ct)
    {
        SetState(index, StepState.Running);
        try
        {
            return await step.AnalyzeAsync(ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return PageAnalysisOutcome.Cancelled; }
        catch (Exception) { return PageAnalysisOutcome.Failed; }
        finally { SetState(index, StepState.Finished); }
    }

    private void SetState(int index, StepState state)
    {
        lock (_gate)
        {
            if (!IsRunning) return; // Too late: the summary is already the final word.

            _states[index] = state;
            var finished = _states.Count(s => s == StepState.Finished);
            // The Max guard avoids dividing by zero; 3 finished out of 8 gives 37.5.
            ProgressPercent = 100d * finished / Math.Max(1, _states.Length);

            // Shows the first running step in flattened order; between sections nothing runs, so
            // the previous text stays.
            var running = Array.IndexOf(_states, StepState.Running);
            if (running >= 0) ProgressText = Progress(running);
        }

        // Raised outside the lock so handlers never run while holding _gate.
        Raise();
    }

    /// <summary>
    /// Index 1 of 5 reads "Analyse des disques… (2/5)".
    /// </summary>
    private string Progress(int index) => $"{_all[index].RunningText} ({index + 1}/{_all.Count})";

    // ----------------------------------------------------------------------------- Messages

    internal static string CompletedMessage(IReadOnlyList<string> notCompleted) => notCompleted.Count switch
    {
        0 => AllDoneMessage,
        1 => $"Terminé, 1 analyse n'a pas abouti : {notCompleted[0]}",
        _ => $"Terminé, {notCompleted.Count} analyses n'ont pas abouti : {string.Join(", ", notCompleted)}",
    };

    /// <summary>
    /// Zero also takes the singular, as in "0 étape sur 4 terminée".
    /// </summary>
    internal static string CancelledMessage(int done, int total) =>
        done <= 1 ? $"Analyse annulée, {done} étape sur {total} terminée."
                  : $"Analyse annulée, {done} étapes sur {total} terminées.";

    private void Raise() => StateChanged?.Invoke(this, EventArgs.Empty);

    private enum StepState { Pending, Running, Finished }

    // ----------------------------------------------------------------------------- Scan

    /// <summary>
    /// Starts it when idle, otherwise follows the one already running, and reports whether that scan
    /// finished with results, was cancelled or failed.
    /// </summary>
    private static async Task<PageAnalysisOutcome> DiskScanAsync(ScanSession session, CancellationToken ct)
    {
        // Latched: once seen finishing, later state changes cannot clear it.
        var finished = session.IsFinishing;
        void onStateChanged(object? sender, EventArgs e)
        {
            if (session.IsFinishing) finished = true;
        }

        session.StateChanged += onStateChanged;
        try
        {
            // Cancelling the run cancels the shared scan itself, which the other page sees too.
            using (ct.Register(session.Cancel))
            {
                if (session.IsScanning)
                    await WhenAsync(() => !session.IsScanning,
                                    h => session.StateChanged += h,
                                    h => session.StateChanged -= h);
                else
                    await session.StartAsync();
            }
        }
        finally
        {
            session.StateChanged -= onStateChanged;
        }

        // A cancel of the run wins even if the scan produced results.
        if (ct.IsCancellationRequested) return PageAnalysisOutcome.Cancelled;
        if (finished && session.Results.Count > 0) return PageAnalysisOutcome.Done;
        // A scan that ended without results and without an error counts as cancelled.
        return session.Error is null ? PageAnalysisOutcome.Cancelled : PageAnalysisOutcome.Failed;
    }

    /// <summary>
    /// Resumes once <paramref name="done"/> holds, true in particular if it already does on entry.
    ///
    /// The predicate is asked again on every event, so an event that does not end the wait is
    /// simply ignored.
    /// </summary>
    public static Task WhenAsync(Func<bool> done, Action<EventHandler> subscribe, Action<EventHandler> unsubscribe)
    {
        if (done()) return Task.CompletedTask;

        // Continuations run outside the event raiser's call, so the waiter's code does not run
        // inside the handler.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler handler = null!;
        handler = (_, _) =>
        {
            if (!done()) return;
            // TrySetResult because the handler and the re-check below may both try to complete the
            // task.
            unsubscribe(handler);
            tcs.TrySetResult();
        };
        subscribe(handler);

        // Re-checked once the handler is in place: a transition between the test above and the
        // subscription would otherwise have nothing left to raise it.
        if (done())
        {
            unsubscribe(handler);
            tcs.TrySetResult();
        }

        return tcs.Task;
    }

    /// <summary>The same wait, for a session that announces its changes as <see cref="INotifyPropertyChanged"/>.</summary>
    public static Task WhenAsync(INotifyPropertyChanged source, Func<bool> done)
    {
        if (done()) return Task.CompletedTask;

        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        PropertyChangedEventHandler handler = null!;
        handler = (_, _) =>
        {
            if (!done()) return;
            source.PropertyChanged -= handler;
            tcs.TrySetResult();
        };
        source.PropertyChanged += handler;

        // Same re-check as in the other overload, for a change raised before the subscription.
        if (done())
        {
            source.PropertyChanged -= handler;
            tcs.TrySetResult();
        }

        return tcs.Task;
    }
}
