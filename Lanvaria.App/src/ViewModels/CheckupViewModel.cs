using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// State of the check-up page. The check-up starts on the first visit. It is
/// redone when the page is shown again after a run was stopped because the
/// page was hidden.
/// </summary>
public sealed partial class CheckupViewModel : ObservableObject
{
    public const string PrimaryText = "Relancer le check-up";
    public const string SearchingText = "Recherche en cours…";
    public const string CheckingText = "Contrôle en cours…";
    public const string StoppedText = "Check-up arrêté : les contrôles affichés sont ceux qui avaient déjà répondu. Relance-le pour voir les autres.";
    public const string FailedText = "Le check-up n'a pas pu se terminer à cause d'une erreur inattendue. Relance-le pour réessayer.";

    private readonly ICheckupRunner _runner;
    private readonly ISystemToolLauncher _tools;
    private readonly IShellActions _shell;
    private readonly IUiDispatcher _ui;
    private readonly Dictionary<string, CheckCardViewModel> _cards = new(StringComparer.Ordinal);

    private CancellationTokenSource? _cts;
    private int _visibleCount;
    /// <summary>
    /// Held from StartForAllAsync until the run completes, so that PageHidden
    /// does not cancel a run that a page analysis is waiting on.
    /// </summary>
    private int _heldByAnalysis;
    private bool _hiddenDuringRun;
    private bool _rerunPending;
    // Increases with each new run. RunAsync captures its own value, so progress
    // callbacks from a cancelled run are recognized and ignored.
    private int _generation;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowEmptyState))] private bool _isRunning;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ShowEmptyState))] private bool _hasRun;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsErrorOpen))] private string? _error;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasNotice))] private string? _notice;

    public ObservableCollection<CheckGroupViewModel> Groups { get; } = [];

    [ObservableProperty] private string _summaryText = "";
    [ObservableProperty] private string _progressText = "";

    public Task Running { get; private set; } = Task.CompletedTask;

    public CheckupViewModel(
        ICheckupRunner runner,
        ISystemToolLauncher tools,
        IShellActions shell,
        IUiDispatcher ui)
    {
        _runner = runner;
        _tools = tools;
        _shell = shell;
        _ui = ui;
    }

    /// <summary>
    /// True while an error is shown; setting it to false dismisses the error.
    /// </summary>
    public bool IsErrorOpen { get => Error is not null; set { if (!value) Error = null; } }

    /// <summary>True while a notice explains why no list is showing.</summary>
    public bool HasNotice => Notice is not null;

    /// <summary>
    /// Number of completed checks that flagged something to do.
    /// </summary>
    public int AttentionCount { get; private set; }

    /// <summary>True when at least one card is shown.</summary>
    public bool HasCards => Groups.Count > 0;

    public bool ShowEmptyState => !HasCards && !IsRunning;

    /// <summary>
    /// Called when the page is shown: joins a run in progress, or starts one on
    /// the first visit or when a stopped run is pending.
    /// </summary>
    public Task PageShownAsync()
    {
        _visibleCount++;
        // The visit is counted even when only joining, so a later PageHidden stays balanced.
        if (IsRunning) return Running;
        if (HasRun && !_rerunPending) return Task.CompletedTask;
        _rerunPending = false;
        return StartRun();
    }

    /// <summary>
    /// Called when the page is hidden: once the page is no longer visible and no
    /// analysis holds the run, the run is cancelled and redone the next time the
    /// page is shown.
    /// </summary>
    public void PageHidden()
    {
        // Guards against a hide without a matching show, so the count never goes below zero.
        if (_visibleCount > 0) _visibleCount--;
        if (_visibleCount > 0 || _heldByAnalysis > 0) return;
        if (!IsRunning) return;
        _hiddenDuringRun = true;
        Cancel();
    }

    /// <summary>
    /// Starts or joins the check-up run on behalf of a page analysis. The run is
    /// held until it completes, and cancelling the token cancels it.
    /// </summary>
    public Task<PageAnalysisOutcome> StartForAllAsync(CancellationToken ct)
    {
        // A token already cancelled starts nothing and holds nothing.
        if (ct.IsCancellationRequested) return Task.FromResult(PageAnalysisOutcome.Cancelled);
        _heldByAnalysis++;
        Task run = StartRun();
        // Cancelling this token stops the whole run, including for a page that is showing it.
        CancellationTokenRegistration registration = ct.Register(Cancel);
        _ = ReleaseAsync(run, registration);
        // Done is returned at once; the caller does not wait for the run to finish.
        return Task.FromResult(PageAnalysisOutcome.Done);
    }

    private async Task ReleaseAsync(Task run, CancellationTokenRegistration registration)
    {
        try
        {
            await run;
        }
        catch (Exception)
        {
            // Run exceptions are already contained inside RunAsync; nothing that
            // should escape into a fire-and-forget continuation reaches here.
        }
        finally
        {
            registration.Dispose();
            _heldByAnalysis--;
        }
    }

    /// <summary>Stops the running checks.</summary>
    public void Cancel()
    {
        CancellationTokenSource? source = _cts;
        if (source is null) return;
        try
        {
            source.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The run completed between the read and the signal; nothing left to stop.
        }
    }

    /// <summary>
    /// Starts a new run unless one is already running.
    /// </summary>
    public void Refresh()
    {
        if (!IsRunning) StartRun();
    }

    private bool CanRerun() => !IsRunning;

    [RelayCommand(CanExecute = nameof(CanRerun))]
    private Task Rerun() => StartRun();

    private Task StartRun()
    {
        if (IsRunning) return Running;
        return Running = RunAsync();
    }

    private async Task RunAsync()
    {
        var cts = new CancellationTokenSource();
        _cts = cts;
        int generation = ++_generation;
        IsRunning = true;
        Error = null;
        Notice = null;
        _hiddenDuringRun = false;
        RerunCommand.NotifyCanExecuteChanged();

        ResetToPlaceholders();
        try
        {
            bool live = true;
            // Each result is posted to the UI dispatcher; this run's generation is
            // captured so a cancelled run's late result cannot overwrite a fresh list.
            var progress = new DispatchedProgress(_ui, r =>
            {
                // The check runs when the posted callback executes, not when the result is
                // reported, so results still queued after the runner returns or after cancelling
                // are dropped.
                if (!live || generation != _generation || cts.IsCancellationRequested) return;
                Upsert(r, final: false);
            });
            // The cancellation still wins if the runner happens to return without
            // observing it.
            IReadOnlyList<Lanvaria.Core.Checkup.CheckResult> final;
            try
            {
                // WaitAsync lets cancellation end the wait even if the runner ignores the token;
                // the runner's own task may keep going in the background.
                final = await _runner.RunAllAsync(cts.Token, progress).WaitAsync(cts.Token);
            }
            finally
            {
                // From here on, only the final list can change the cards.
                live = false;
            }
            // Covers a cancel that arrives after the runner has already returned its list.
            cts.Token.ThrowIfCancellationRequested();

            ApplyFinal(final);
            HasRun = true;
        }
        catch (OperationCanceledException)
        {
            RemovePlaceholders();
            // A run stopped by hiding the page shows no notice and leaves HasRun unchanged, so the
            // next PageShownAsync starts a new run.
            if (_hiddenDuringRun)
            {
                _rerunPending = true;
            }
            else
            {
                Notice = StoppedText;
                HasRun = true;
            }
        }
        catch (Exception)
        {
            RemovePlaceholders();
            // HasRun is set so that showing the page again keeps the error instead of rerunning on
            // its own.
            Error = FailedText;
            HasRun = true;
        }
        finally
        {
            // Cleared before disposal so that Cancel, which reads the field once, usually finds
            // null; a disposed source is caught there.
            _cts = null;
            cts.Dispose();
            _hiddenDuringRun = false;
            IsRunning = false;
            ProgressText = "";
            RerunCommand.NotifyCanExecuteChanged();
        }

        // A page shown while a cancelled run was still finishing only joined that run, so the redo
        // starts here once the page is visible again.
        if (_rerunPending && _visibleCount > 0)
        {
            _rerunPending = false;
            await RunAsync();
        }
    }

    /// <summary>
    /// New run: one pending card per expected check appears at once, and the
    /// cards of the previous run disappear.
    /// </summary>
    private void ResetToPlaceholders()
    {
        _cards.Clear();
        int i = 0;
        foreach (var (group, title) in CheckupGroups.Expected)
        {
            // A result replaces this placeholder only when its Id equals this key; otherwise the
            // placeholder stays pending until it is removed.
            _cards[group] = new CheckCardViewModel(this, group, title, i++);
        }
        Rebuild();
    }

    /// <summary>Drops the cards whose check never reported a result.</summary>
    private void RemovePlaceholders()
    {
        foreach (string key in _cards.Where(kv => kv.Value.IsPending).Select(kv => kv.Key).ToList())
        {
            _cards.Remove(key);
        }
        Rebuild();
    }

    private void Upsert(Lanvaria.Core.Checkup.CheckResult r, bool final)
    {
        if (string.IsNullOrEmpty(r.Id)) return;
        if (!_cards.TryGetValue(r.Id, out var card))
        {
            // A check missing from Order gets 1000 plus the current card count, for example 1005
            // with five cards, so it sorts after indices below 1000, in arrival order.
            int at = Lanvaria.Core.Checkup.CheckupService.Order.ToList().IndexOf(r.Id);
            card = new CheckCardViewModel(this, r.Id, r.Title, at >= 0 ? at : 1000 + _cards.Count);
            _cards[r.Id] = card;
        }
        card.Apply(r);

        // A detailed device result replaces the aggregate "devices" card while
        // that one is still pending.
        if (r.Id != "devices" && CheckupGroups.GroupOf(r.Id) == "Périphériques"
            && _cards.TryGetValue("devices", out var aggregate) && aggregate.IsPending)
            _cards.Remove("devices");

        // A final batch rebuilds only once, through RemovePlaceholders.
        if (!final) Rebuild();
    }

    /// <summary>
    /// Applies the final list: checks that never reported a result disappear.
    /// </summary>
    private void ApplyFinal(IReadOnlyList<Lanvaria.Core.Checkup.CheckResult> results)
    {
        foreach (var r in results.Where(r => r is not null))
        {
            Upsert(r, final: true);
        }
        RemovePlaceholders();
    }

    private void Rebuild()
    {
        var ordered = _cards.Values.ToList();
        Groups.Clear();
        foreach (string name in CheckupGroups.Order)
        {
            var inGroup = ordered
                .Where(c => c.Group == name)
                .OrderBy(c => c.SortRank)
                .ThenBy(c => c.Order)
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .ToList();
            // Empty groups are skipped, and cards whose group is not in CheckupGroups.Order are
            // never listed but still count in the summary and progress.
            if (inGroup.Count > 0) Groups.Add(new CheckGroupViewModel(name, inGroup));
        }

        var done = ordered.Where(c => !c.IsPending).ToList();
        AttentionCount = done.Count(c => c.State == CardState.Attention);
        SummaryText = Summary(done);
        int pending = ordered.Count(c => c.IsPending);
        // With 3 of 12 cards done, this reads "Contrôle en cours…" followed by 3 sur 12; it is
        // empty once nothing is pending.
        ProgressText = IsRunning && pending > 0
            ? CheckingText + " " + Fr.Count(done.Count) + " sur " + Fr.Count(ordered.Count) + " (Échap pour arrêter)"
            : "";
        // These are computed properties, so their changes are raised by hand.
        OnPropertyChanged(nameof(AttentionCount));
        OnPropertyChanged(nameof(HasCards));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    private static string Summary(IReadOnlyList<CheckCardViewModel> done)
    {
        int attention = done.Count(c => c.State == CardState.Attention);
        int advice = done.Count(c => c.State == CardState.Conseil);
        int unknown = done.Count(c => c.State == CardState.Inconnu);
        int ok = done.Count(c => c.State == CardState.Ok);

        var parts = new List<string>();
        // Only nonzero states appear, and with no completed card the summary is empty.
        if (attention > 0) parts.Add(Fr.Count(attention) + " à corriger");
        if (advice > 0) parts.Add(Fr.Count(advice) + " conseil" + (advice > 1 ? "s" : ""));
        if (unknown > 0) parts.Add(Fr.Count(unknown) + " inconnu" + (unknown > 1 ? "s" : ""));
        if (ok > 0) parts.Add(Fr.Count(ok) + " OK");
        return string.Join(" · ", parts);
    }

    internal void Copy(CheckCardViewModel card)
    {
        try
        {
            _shell.CopyPath(card.CopyText);
        }
        catch (Exception)
        {
            Error = "Le texte n'a pas pu être copié : le presse-papiers est peut-être utilisé par une autre appli. Réessaie.";
        }
    }

    internal void OpenSettings(CheckCardViewModel card)
    {
        string? target = card.SettingsTarget;
        if (target is null) return;
        SystemToolOutcome outcome;
        try
        {
            outcome = _tools.Open(target);
        }
        catch (Exception)
        {
            // An exception is treated like a failed start, with the same fallback message.
            outcome = new SystemToolOutcome(false, "Windows n'a pas pu ouvrir cette page.");
        }
        if (!outcome.Started) Error = outcome.Error ?? "Windows n'a pas pu ouvrir cette page.";
    }

    /// <summary>
    /// Posts each result onto the UI dispatcher, so the viewmodel never handles
    /// checker-thread results itself.
    /// </summary>
    private sealed class DispatchedProgress : IProgress<Lanvaria.Core.Checkup.CheckResult>
    {
        private readonly IUiDispatcher _ui;
        private readonly Action<Lanvaria.Core.Checkup.CheckResult> _apply;

        public DispatchedProgress(IUiDispatcher ui, Action<Lanvaria.Core.Checkup.CheckResult> apply)
        {
            _ui = ui;
            _apply = apply;
        }

        public void Report(Lanvaria.Core.Checkup.CheckResult value)
        {
            // Null reports are dropped before anything is posted.
            if (value is null) return;
            _ui.Post(() => _apply(value));
        }
    }
}
