/*
 * Shows a cache-cleaning session as page state that the UI can bind to. Properties read straight
 * through to CleaningSession, and commands pass scans, selection changes and previews on to it.
 * The session's StateChanged and FindingsChanged events are posted to the UI dispatcher.
 * FindingsChanged rebuilds the rows, groups and risk totals, and both events end in Sync, which
 * re-raises every derived property and re-queries every command. IsPreviewOpen is the only
 * page-owned flag that gates commands: it is held for the whole simulate, confirm and execute span
 * so that no scan, selection change or second preview starts meanwhile.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Wpf.Ui.Controls;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// La page des caches : analyse, lignes groupées par catégorie, sélection, simulation puis
/// nettoyage. L'état vit dans <see cref="CleaningSession"/> ; la page le montre et le relaie.
/// </summary>
public sealed partial class CachesViewModel : ObservableObject
{
    private readonly CleaningSession _session;
    private readonly IConfirmDialogService _dialogs;
    private readonly IShellActions _shell;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Replaced as a whole in Rebuild and never changed in place, so Rows hands out a list that
    /// later rebuilds do not alter.
    /// </summary>
    private List<CacheRowViewModel> _rows = new();

    public CachesViewModel(CleaningSession session, IConfirmDialogService dialogs, IShellActions shell, IUiDispatcher ui)
    {
        _session = session;
        _dialogs = dialogs;
        _shell = shell;
        _ui = ui;
        // Totals must exist before the Rebuild call at the end of the constructor, because Rebuild
        // fills in each total's Text.
        Totals = new[] { RiskLevel.Safe, RiskLevel.Decide, RiskLevel.Risky }.Select(r => new RiskTotalViewModel(r)).ToList();
        // Session events may come from any await point, so the page state is updated through the
        // UI dispatcher.
        _session.StateChanged += (_, _) => _ui.Post(Sync);
        // Rebuild ends with Sync, so a change in findings also refreshes every state property and
        // command.
        _session.FindingsChanged += (_, _) => _ui.Post(Rebuild);
        // A scan may have finished before this page model was created (--scan-caches-on-start).
        Rebuild();
    }

    /// <summary>Charge les règles et la garde ; à appeler quand la page s'ouvre.</summary>
    public async Task InitializeAsync()
    {
        await _session.InitializeAsync();
        // Sync raises Unavailable, AdminUnavailable and IsDemoRules, which may only be known once
        // initialization has loaded the rules and the guard.
        Sync();
    }

    // --- Lignes -------------------------------------------------------------------------------

    public ObservableCollection<CacheGroupViewModel> Groups { get; } = new();

    public IReadOnlyList<CacheRowViewModel> Rows => _rows;

    /// <summary>Le récupérable de la dernière analyse, par niveau de risque.</summary>
    public IReadOnlyList<RiskTotalViewModel> Totals { get; }

    public bool HasRows => _rows.Count > 0;

    /// <summary>
    /// While a scan runs, the empty state stays hidden even if no rows exist yet.
    /// </summary>
    public bool ShowEmptyState => !HasRows && !IsScanning;

    public string EmptyTitle => IsScanning ? "Analyse en cours…"
        : HasScanned ? "Aucun cache trouvé." : "Aucune analyse pour l'instant";

    /// <summary>
    /// Once any scan has run, the hint is empty and only the title remains.
    /// </summary>
    public string EmptyHint => HasScanned
        ? ""
        : "Lance « Analyser les caches » (F5). L'analyse ne supprime rien : tu choisis ensuite quoi nettoyer.";

    /// <summary>Les remarques de la dernière analyse, ou null.</summary>
    public string? NotesText => _session.ScanNotes.Count == 0 ? null : string.Join("\n", _session.ScanNotes);

    public bool HasNotes => NotesText is not null;

    /// <summary>
    /// Each row gets a callback that writes to this page's Error, so row failures show in the
    /// page's error bar.
    /// </summary>
    private void Rebuild()
    {
        // Rows are rebuilt from the session's findings; the ticks live in the session, so they
        // carry over.
        _rows = _session.Findings.Select(f => new CacheRowViewModel(f, _session, _shell, e => Error = e)).ToList();
        var order = CacheRuleLoader.Categories.ToList();
        Groups.Clear();
        // Known categories keep the loader's order; others follow in rule order.
        int Rank(string category) => order.IndexOf(category) is >= 0 and var i ? i : int.MaxValue;
        foreach (var group in _rows.GroupBy(r => r.Rule.Category).OrderBy(g => Rank(g.Key)))
        {
            Groups.Add(new CacheGroupViewModel(group.Key, group.ToList()));
        }

        // Totals are recomputed only here, so they follow the findings and not the current
        // selection.
        foreach (var total in Totals)
        {
            total.Text = ByteFormat.Format(_session.Recoverable(total.Level));
        }

        // These four depend only on findings, so they are raised here and not in Sync.
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(NotesText));
        OnPropertyChanged(nameof(HasNotes));
        Sync();
    }

    // --- État de la session ---------------------------------------------------------------------

    public bool IsScanning => _session.IsScanning;
    public bool IsCleaning => _session.IsCleaning;
    public bool IsBusy => IsScanning || IsCleaning;
    public bool HasScanned => _session.HasScanned;
    public bool IsPreviewOpen { get; private set; }

    /// <summary>Pourquoi le nettoyage est indisponible (règles ou garde), ou null.</summary>
    public string? Unavailable => _session.UnavailableReason;
    public bool IsUnavailable => Unavailable is not null;

    /// <summary>Pourquoi le mode administrateur est indisponible, ou null.</summary>
    public string? AdminUnavailable => _session.AdminUnavailableReason;
    public bool HasAdminUnavailable => AdminUnavailable is not null;

    public bool IsDemoRules => _session.IsDemoRules;

    /// <summary>
    /// Requiring RulesTotal &gt; 0 avoids a division by zero and shows the bare text before any
    /// total is known.
    /// </summary>
    public string ProgressText => _session.ScanProgress is { RulesTotal: > 0 } p
        ? $"Analyse des caches… {Fr.Count(p.RulesDone)} / {Fr.Count(p.RulesTotal)} règles"
        : "Analyse des caches…";

    /// <summary>
    /// Example: 3 of 12 rules done gives 100.0 * 3 / 12 = 25.
    /// </summary>
    public double ProgressValue => _session.ScanProgress is { RulesTotal: > 0 } p ? 100.0 * p.RulesDone / p.RulesTotal : 0;

    public string CleanStageText => _session.CleanStage ?? "Nettoyage…";
    /// <summary>
    /// Scaled by 100, so a session value of 0.4 shows as 40.
    /// </summary>
    public double CleanProgressValue => 100.0 * _session.CleanProgress;

    public int SelectedCount => _session.Selected.Count;

    public long SelectedBytes => Saturating.Sum(_session.SelectedFindings().Select(CleaningSession.Size));

    /// <summary>
    /// Example: 2 selected give "sélection : 2 caches, " followed by the formatted size. A count of
    /// 0 or 1 uses the singular "cache".
    /// </summary>
    public string SummaryText => "sélection : " + Fr.Count(SelectedCount) + (SelectedCount > 1 ? " caches, " : " cache, ")
        + ByteFormat.Format(SelectedBytes);

    /// <summary>
    /// The order of checks matters: a running scan wins, then a finished scan, then the first-time
    /// label.
    /// </summary>
    public string PrimaryText => IsScanning ? "Annuler" : HasScanned ? "Nettoyer…" : "Analyser les caches";

    public string PrimaryToolTip => IsScanning ? "Arrêter l'analyse (Échap)"
        : HasScanned
            ? "Montre exactement ce qui sera nettoyé, avant toute suppression"
            : "Analyser les caches (F5) : rien n'est supprimé";

    /// <summary>
    /// Setting Error also raises ErrorText and IsErrorOpen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ErrorText), nameof(IsErrorOpen))]
    private string? _error;

    /// <summary>L'erreur de la page, sinon celle de la session (analyse interrompue, confirmation périmée).</summary>
    public string? ErrorText => Error ?? _session.ScanError;

    /// <summary>
    /// Setting this to true does nothing. Closing clears both the page error and the session's scan
    /// error; clearing only the page error would let ErrorText fall back to ScanError and keep the
    /// bar open.
    /// </summary>
    public bool IsErrorOpen
    {
        get => ErrorText is not null;
        set
        {
            if (value) return;
            Error = null;
            if (_session.ScanError is not null) _session.DismissScanError();
        }
    }

    /// <summary>
    /// Called after every session change and batch selection. It is the single place that re-raises
    /// state, outcome and command availability.
    /// </summary>
    private void Sync()
    {
        foreach (var row in _rows)
        {
            row.Refresh();
        }

        OnPropertyChanged(nameof(IsScanning));
        OnPropertyChanged(nameof(IsCleaning));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(HasScanned));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(Unavailable));
        OnPropertyChanged(nameof(IsUnavailable));
        OnPropertyChanged(nameof(AdminUnavailable));
        OnPropertyChanged(nameof(HasAdminUnavailable));
        OnPropertyChanged(nameof(IsDemoRules));
        OnPropertyChanged(nameof(ProgressText));
        OnPropertyChanged(nameof(ProgressValue));
        OnPropertyChanged(nameof(CleanStageText));
        OnPropertyChanged(nameof(CleanProgressValue));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedBytes));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(PrimaryText));
        OnPropertyChanged(nameof(PrimaryToolTip));
        OnPropertyChanged(nameof(ErrorText));
        OnPropertyChanged(nameof(IsErrorOpen));
        OnOutcomeChanged();
        RefreshCommands();
    }

    /// <summary>
    /// Kept apart from Sync so that RunPreviewAsync can re-query commands when IsPreviewOpen
    /// changes. That property raises no change notification of its own.
    /// </summary>
    private void RefreshCommands()
    {
        PrimaryCommand.NotifyCanExecuteChanged();
        ScanCommand.NotifyCanExecuteChanged();
        CleanCommand.NotifyCanExecuteChanged();
        EmptyRecycleBinCommand.NotifyCanExecuteChanged();
        DeleteTooLargeCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        SelectNoneCommand.NotifyCanExecuteChanged();
    }

    // --- Analyse ------------------------------------------------------------------------------

    private bool CanScan() => !IsBusy && !IsPreviewOpen;

    [RelayCommand(CanExecute = nameof(CanScan))]
    private Task ScanAsync() => _session.ScanCachesAsync();

    /// <summary>
    /// While scanning, the button stays enabled so it can cancel. Otherwise it starts a first scan,
    /// or opens the clean preview only when the selection can be cleaned.
    /// </summary>
    private bool CanPrimary() => IsScanning || (!IsCleaning && !IsPreviewOpen && (!HasScanned || CanCleanSelection()));

    /// <summary>
    /// Concurrent executions keep the button clickable as "Annuler" while its own scan is awaited.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrimary), AllowConcurrentExecutions = true)]
    private async Task PrimaryAsync()
    {
        // The branches follow the same order as PrimaryText, so the action matches the label
        // shown.
        if (IsScanning)
        {
            Cancel();
        }
        else if (!HasScanned)
        {
            await _session.ScanCachesAsync();
        }
        else
        {
            await CleanAsync();
        }
    }

    /// <summary>F5 : relance l'analyse quand rien ne tourne.</summary>
    public void Refresh()
    {
        if (CanScan())
        {
            // The task is discarded. Scan failures reach the page through the session's ScanError
            // and not through this call.
            _ = _session.ScanCachesAsync();
        }
    }

    /// <summary>Échap : arrête l'analyse, jamais le nettoyage.</summary>
    public void Cancel() => _session.CancelCacheScan();

    /// <summary>
    /// « Tout analyser » : la même analyse que le bouton de la page. Une analyse déjà en cours est
    /// attendue plutôt que doublée ; rien ne se lance pendant un nettoyage.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeForAllAsync(CancellationToken ct)
    {
        // Awaited first so that UnavailableReason reflects the loaded rules and guard before it is
        // tested.
        await _session.InitializeAsync();
        if (IsCleaning || _session.UnavailableReason is not null)
        {
            return PageAnalysisOutcome.Unavailable;
        }

        if (ct.IsCancellationRequested)
        {
            return PageAnalysisOutcome.Cancelled;
        }

        // The generation is captured before scanning. Comparing it afterwards tells a scan that
        // produced findings apart from one that ended early.
        var before = _session.Generation;
        // The registration is disposed as soon as the scan or the wait ends, so a later
        // cancellation of ct cannot stop an unrelated scan.
        using (ct.Register(_session.CancelCacheScan))
        {
            if (IsScanning)
            {
                // A scan already running is awaited until the session reports it stopped, instead
                // of starting a second one. Cancelling ct still stops it through the registration
                // above.
                await GlobalAnalysis.WhenAsync(() => !_session.IsScanning,
                    h => _session.StateChanged += h, h => _session.StateChanged -= h);
            }
            else
            {
                await _session.ScanCachesAsync();
            }
        }

        // Cancellation is tested before ScanError, so a cancelled run reports Cancelled even if
        // the session also recorded an error.
        if (ct.IsCancellationRequested)
        {
            return PageAnalysisOutcome.Cancelled;
        }

        if (_session.ScanError is not null)
        {
            return PageAnalysisOutcome.Failed;
        }

        // A scan that ended without new findings (cancelled, or refused because busy) leaves the
        // generation unchanged.
        return _session.Generation != before ? PageAnalysisOutcome.Done : PageAnalysisOutcome.Cancelled;
    }

    // --- Sélection ------------------------------------------------------------------------------

    private bool CanSelect() => !IsCleaning && !IsPreviewOpen && HasRows;

    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void SelectAll()
    {
        // Only selectable rows are ticked. SelectNone clears every row, including unselectable
        // ones.
        foreach (var row in _rows.Where(r => r.IsSelectable))
        {
            _session.SetSelected(row.Id, true);
        }

        // A single Sync after the loop refreshes row ticks, the summary and command states once
        // for the whole batch.
        Sync();
    }

    [RelayCommand(CanExecute = nameof(CanSelect))]
    private void SelectNone()
    {
        foreach (var row in _rows)
        {
            _session.SetSelected(row.Id, false);
        }

        Sync();
    }

    // --- Simulation & nettoyage -----------------------------------------------------------------

    private bool CanCleanSelection() => !IsBusy && !IsPreviewOpen && _session.CanClean && SelectedCount > 0;

    /// <summary>
    /// PrimaryAsync calls CleanAsync directly, bypassing this CanExecute, so RunPreviewAsync
    /// repeats the busy and preview checks.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCleanSelection))]
    private Task CleanAsync() => RunPreviewAsync(() => _session.OpenPreviewAsync(_shell));

    /// <summary>
    /// Offered only when at least one finding has recycle-bin content, besides the usual busy,
    /// preview and CanClean conditions.
    /// </summary>
    private bool CanEmptyRecycleBin() => !IsBusy && !IsPreviewOpen && _session.CanClean
        && _session.Findings.Any(CleaningSession.HasBinContent);

    /// <summary>Vide la corbeille, après sa propre simulation.</summary>
    [RelayCommand(CanExecute = nameof(CanEmptyRecycleBin))]
    private Task EmptyRecycleBinAsync() => RunPreviewAsync(() => _session.OpenRecycleBinPreviewAsync(_shell));

    /// <summary>
    /// Needs a last outcome that holds at least one item too large for the recycle bin.
    /// </summary>
    private bool CanDeleteTooLarge() => !IsBusy && !IsPreviewOpen && Outcome is { TooLarge.Count: > 0 };

    /// <summary>Propose la suppression définitive de ce que la corbeille n'a pas pu prendre.</summary>
    [RelayCommand(CanExecute = nameof(CanDeleteTooLarge))]
    private Task DeleteTooLargeAsync() =>
        Outcome is { } outcome ? RunPreviewAsync(() => _session.OpenTooLargePreviewAsync(outcome, _shell)) : Task.CompletedTask;

    /// <summary>
    /// Ouvre une simulation, la montre, puis attend le nettoyage confirmé. La session analyse de
    /// nouveau les caches à la fin, et son bilan s'affiche par <see cref="Outcome"/>.
    /// </summary>
    private async Task RunPreviewAsync(Func<Task<CleanConfirmViewModel?>> open)
    {
        // Guards the direct call from PrimaryAsync and a double start while a preview is already
        // open.
        if (IsPreviewOpen || IsBusy)
        {
            return;
        }

        // Set before the first await, so every CanExecute sees the open preview at once, and any
        // old page error is cleared.
        IsPreviewOpen = true;
        Error = null;
        RefreshCommands();
        try
        {
            var dialog = await open();
            // A null dialog means the session could not prepare the preview. Its UnavailableReason
            // is shown when it has one, otherwise a generic message.
            if (dialog is null)
            {
                Error = _session.UnavailableReason
                    ?? "La simulation n'a pas pu être préparée (une analyse ou un nettoyage est peut-être en cours). Relance l'analyse puis réessaie.";
                return;
            }

            // Nothing to wait for when the dialog was dismissed or the confirmed dialog carries no
            // execution task.
            if (!await _dialogs.ShowAsync(dialog) || dialog.Execution is not { } execution)
            {
                return;
            }

            try
            {
                // Only failures of the running clean are turned into a page message. Exceptions
                // from open or ShowAsync propagate to the caller.
                await execution;
            }
            catch (Exception)
            {
                Error = "Le nettoyage s'est arrêté à cause d'une erreur inattendue. Consulte l'historique pour voir ce qui a été fait.";
            }
        }
        finally
        {
            // Runs on every exit path, including early returns and propagated exceptions, so the
            // page never stays locked in preview mode.
            IsPreviewOpen = false;
            RefreshCommands();
        }
    }

    // --- Bilan ------------------------------------------------------------------------------------

    /// <summary>Le bilan du dernier nettoyage des caches, jusqu'à ce qu'il soit fermé.</summary>
    public CleanOutcome? Outcome => _session.LastOutcome;

    /// <summary>
    /// As with IsErrorOpen, only closing has an effect, and it asks the session to drop its last
    /// outcome.
    /// </summary>
    public bool IsOutcomeOpen
    {
        get => Outcome is not null;
        set
        {
            if (!value && Outcome is not null)
            {
                _session.DismissOutcome();
            }
        }
    }

    public string OutcomeTitle => Outcome?.Headline ?? "";
    public string OutcomeMessage => Outcome?.EstimateLine ?? "";
    public IReadOnlyList<string> OutcomeLines => Outcome?.Lines ?? Array.Empty<string>();
    public bool HasOutcomeLines => OutcomeLines.Count > 0;
    public IReadOnlyList<CleanDetailRow> OutcomeDetails => Outcome?.Details ?? Array.Empty<CleanDetailRow>();
    public string? TooLargeText => Outcome?.TooLargeText;
    public bool HasTooLarge => TooLargeText is not null;
    public bool OffersEmptyBin => Outcome?.OffersEmptyBin ?? false;
    /// <summary>
    /// Offered only when the last clean actually sent bytes to the recycle bin.
    /// </summary>
    public bool OffersOpenBin => Outcome is { SentToBinBytes: > 0 };

    /// <summary>
    /// Every severity other than Success or Warning, including values added later, shows as an
    /// error.
    /// </summary>
    public InfoBarSeverity OutcomeSeverityValue => Outcome?.Severity switch
    {
        null => InfoBarSeverity.Informational,
        OutcomeSeverity.Success => InfoBarSeverity.Success,
        OutcomeSeverity.Warning => InfoBarSeverity.Warning,
        _ => InfoBarSeverity.Error,
    };

    /// <summary>
    /// Called from Sync, so the outcome bar refreshes on every session state change, including the
    /// one that follows DismissOutcome.
    /// </summary>
    private void OnOutcomeChanged()
    {
        OnPropertyChanged(nameof(Outcome));
        OnPropertyChanged(nameof(IsOutcomeOpen));
        OnPropertyChanged(nameof(OutcomeTitle));
        OnPropertyChanged(nameof(OutcomeMessage));
        OnPropertyChanged(nameof(OutcomeLines));
        OnPropertyChanged(nameof(HasOutcomeLines));
        OnPropertyChanged(nameof(OutcomeDetails));
        OnPropertyChanged(nameof(TooLargeText));
        OnPropertyChanged(nameof(HasTooLarge));
        OnPropertyChanged(nameof(OffersEmptyBin));
        OnPropertyChanged(nameof(OffersOpenBin));
        OnPropertyChanged(nameof(OutcomeSeverityValue));
    }

    /// <summary>
    /// This command has no CanExecute, so the recycle bin can be opened even while a scan or clean
    /// is running.
    /// </summary>
    [RelayCommand]
    private void OpenRecycleBin()
    {
        try
        {
            _shell.OpenRecycleBin();
        }
        catch (Exception)
        {
            // Any exception from the shell call is turned into a page message instead of
            // propagating.
            Error = "La corbeille n'a pas pu s'ouvrir. Ouvre-la depuis le Bureau.";
        }
    }
}
