using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.ViewModels;

/// <summary>Anime la page Applis au démarrage : elle lit les entrées sur le
/// fil de fond, les groupe par usage et ouvre la confirmation quand Windows
/// exige une élévation.</summary>
public sealed partial class StartupViewModel : ObservableObject
{
    public const string PrimaryText = "Actualiser";

    public const string DemoBannerText = "Mode démonstration, données fictives";

    public const string InfoText =
        "Lanvaria désactive une application comme le fait le Gestionnaire des " +
        "tâches : l'entrée reste en place et se réactive d'un clic. Rien n'est " +
        "supprimé.";

    public const string DeclinedText =
        "Rien n'a changé : les droits d'administrateur n'ont pas été accordés.";

    public const string GoneText =
        "Résultat non confirmé, entrée introuvable à la relecture : actualise la liste.";

    public const string DemoTaskSchedulerText =
        "Données fictives : le Planificateur de tâches ne s'ouvre pas en démonstration.";

    public const string ListChangedText =
        "La liste a changé pendant la confirmation : rien n'a été modifié.";

    private readonly IStartupReaderService _reader;
    private readonly IStartupToggleService _toggler;
    private readonly IStartupElevation _elevation;
    private readonly IStartupConfirmService _confirm;
    private readonly IStartupActionJournal _journal;
    private readonly ISystemToolLauncher _tools;

    private CancellationTokenSource? _cts;

    // Cycle de vie page par page.
    private int _visibleCount;
    private bool _hiddenDuringLoad;
    private bool _reloadPending;

    /// <summary>Nombre de mesures Analyser tout en cours. Tant qu'il est
    /// positif, quitter la page n'annule pas la lecture : seul Annuler tout
    /// l'arrête.</summary>
    private int _heldByAnalysis;

    /// <summary>Compte des lectures posées. Analyser tout le compare avant et
    /// après sa lecture pour savoir si elle a vraiment abouti.</summary>
    private int _applied;

    public StartupViewModel(
        IStartupReaderService reader,
        IStartupToggleService toggler,
        IStartupElevation elevation,
        IStartupConfirmService confirm,
        IStartupActionJournal journal,
        ISystemToolLauncher tools,
        IUiDispatcher ui,
        bool isDemo,
        string? baseDirectory = null)
    {
        // La remarque partagée d'installation est lue sur le dossier réel de
        // Lanvaria et jamais en démonstration.
        _baseDirectory = baseDirectory ?? AppContext.BaseDirectory;
        _reader = reader;
        _toggler = toggler;
        _elevation = elevation;
        _confirm = confirm;
        _journal = journal;
        _tools = tools;
        IsDemo = isDemo;
        // La liste commence vide ; la lecture démarre à l'entrée de la page.
    }

    public bool IsDemo { get; }

    /// <summary>Une bascule ne démarre que si aucune autre n'est en cours et
    /// qu'aucune lecture ne tourne.</summary>
    public bool CanStartToggle => !IsToggling && !IsLoading;

    // Erreur d'affichage (bannière informative) et rôle de la bannière
    // persistante : remarques de lecture repliée ou nom d'un outil qui ne
    // s'est pas ouvert.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(EmptyTitle), nameof(CanStartToggle))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState), nameof(EmptyTitle))]
    private bool _hasLoaded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartToggle))]
    private bool _isToggling;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsErrorOpen))]
    private string? _error;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNotes))]
    private string? _notesText;

    public Task Loading { get; private set; } = Task.CompletedTask;

    /// <summary>La dernière bascule lancée, que la vue peut attendre.</summary>
    public Task Toggling { get; private set; } = Task.CompletedTask;

    public bool IsErrorOpen
    {
        get => Error is not null;
        // Closing the banner clears the error. Setting true has no effect, since only Error can
        // open it.
        set { if (!value) Error = null; }
    }

    public bool HasNotes => NotesText is not null;

    public ObservableCollection<StartupGroupViewModel> Groups { get; } = new();

    /// <summary>Remarque partagée d'installation, lue une seule fois à la
    /// première demande et réutilisée pour chaque confirmation d'administra-
    /// teur. Absente ou illisible, elle vaut null et la ligne partagée
    /// garde sa formule d'origine. Jamais calculée en démonstration.</summary>
    private string? _installRemark;
    private bool _installRemarkComputed;

    /// <summary>Dossier de lancement de Lanvaria, où la remarque d'installation
    /// est lue.</summary>
    private readonly string _baseDirectory;

    private string? InstallRemark()
    {
        if (!_installRemarkComputed)
        {
            // Demo mode never reads the installation folder.
            _installRemark = IsDemo
                ? null
                : InstallLocation.RemarkFor(_baseDirectory, null);
            _installRemarkComputed = true;
        }
        return _installRemark;
    }

    /// <summary>Toutes les lignes lues, d'où les groupes sont bâtis.</summary>
    private List<StartupRowViewModel> _rows = new();

    [ObservableProperty]
    private string _summaryText = "";

    public bool HasRows => _rows.Count > 0;

    /// <summary>État vide : rien n'a jamais été lu, ou la lecture n'a
    /// rapporté aucune entrée, avec un texte centré qui ne prétend ni que
    /// tout va bien ni que Windows est impossible.</summary>
    public bool ShowEmptyState => !HasRows && !IsLoading;

    /// <summary>
    /// There are three titles: reading for the first time, never read, and read with no entries.
    /// </summary>
    public string EmptyTitle => !HasLoaded
        ? IsLoading ? "Lecture du démarrage…" : "Démarrage pas encore lu"
        : "Rien ne démarre avec Windows";

    /// <summary>La page vient de s'ouvrir. Si une lecture tourne encore de la
    /// précédente visite, l'ouverture attend cette lecture-là ; sinon elle lit
    /// la liste si elle ne l'a jamais été ou si une lecture a été interrompue.</summary>
    public Task PageShownAsync()
    {
        _visibleCount++;
        // A show during a read joins that read instead of starting a second one.
        if (IsLoading)
        {
            return Loading;
        }
        if (!HasLoaded || _reloadPending)
        {
            _reloadPending = false;
            return LoadAsync();
        }
        return Task.CompletedTask;
    }

    /// <summary>La page vient de partir. La lecture en cours n'est annulée que
    /// si aucune vue ne la montre plus et qu'Analyser tout ne la tient pas ;
    /// elle sera reprise au prochain affichage.</summary>
    public void PageHidden()
    {
        // The count never goes below zero, even if a hide arrives without a matching show.
        if (_visibleCount > 0)
        {
            _visibleCount--;
        }
        if (_visibleCount > 0 || _heldByAnalysis > 0)
        {
            return;
        }
        if (IsLoading)
        {
            _hiddenDuringLoad = true;
            Cancel();
        }
    }

    /// <summary>
    /// The result is Cancelled if ct was already cancelled or was cancelled during the read, Failed
    /// if the read set Error, and Done only if a read was applied during this call.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeForAllAsync(CancellationToken ct)
    {
        if (ct.IsCancellationRequested)
        {
            return PageAnalysisOutcome.Cancelled;
        }

        // While this count is positive, PageHidden leaves the read running.
        _heldByAnalysis++;
        try
        {
            var before = _applied;
            // The registration is disposed right after the read, so a later cancellation of ct
            // cannot cancel an unrelated read.
            using (ct.Register(Cancel))
            {
                await LoadAsync();
            }

            if (ct.IsCancellationRequested)
            {
                return PageAnalysisOutcome.Cancelled;
            }
            if (Error is not null)
            {
                return PageAnalysisOutcome.Failed;
            }
            // If no error occurred and the counter didn't move, the read ended without being
            // applied. That happens when it was cancelled from elsewhere, for example by Cancel,
            // so it is reported as Cancelled.
            return _applied != before ? PageAnalysisOutcome.Done : PageAnalysisOutcome.Cancelled;
        }
        finally
        {
            _heldByAnalysis--;
        }
    }

    /// <summary>Annule la lecture en cours. Sans effet s'il n'y en a pas ou
    /// si sa source d'annulation est déjà libérée.</summary>
    public void Cancel()
    {
        // The source is disposed in LoadCoreAsync's finally. The catch keeps Cancel silent if it
        // reaches a disposed source.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    public void Refresh()
    {
        if (!IsLoading)
        {
            // This fire-and-forget call is safe to drop because LoadCoreAsync turns every failure
            // into Error or a pending reload.
            _ = LoadAsync();
        }
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync();

    private bool CanRefresh() => !IsLoading;

    /// <summary>Lit les entrées sur le fil de fond, avec un jeton que Cancel
    /// annule. Une lecture en cours est reprise plutôt que doublée ; demandée
    /// pendant une bascule, elle est reportée à la fin de celle-ci.</summary>
    public Task LoadAsync()
    {
        if (IsLoading)
        {
            return Loading;
        }
        if (IsToggling)
        {
            // Lancé pendant une bascule, reporté à sa fin : la prochaine
            // lecture doit relire l'état posé, jamais celle arrivée avant.
            _loadAfterToggle = true;
            // Every load requested during one toggle shares this single completion source, and it
            // finishes only after the reload that follows the toggle. Continuations run
            // asynchronously so that awaiting callers don't resume inline inside ToggleCoreAsync.
            return (_queuedLoad ??= new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously))
                .Task;
        }
        return Loading = LoadCoreAsync();
    }

    private async Task LoadCoreAsync()
    {
        // The local copy guarantees this read disposes its own source, whatever _cts holds later.
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsLoading = true;
        Error = null;
        _hiddenDuringLoad = false;
        RefreshCommands();
        try
        {
            // WaitAsync rend la main à l'annulation sans attendre la fin du
            // fil de fond, dont le résultat est alors écarté.
            var scan = await Task.Run(() => _reader.Read()).WaitAsync(cts.Token);
            Apply(scan);
            HasLoaded = true;
            _applied++;
        }
        catch (OperationCanceledException)
        {
            // Aucune erreur sur une annulation : une lecture interrompue parce
            // que la page est partie est reprise au prochain affichage.
            if (_hiddenDuringLoad)
            {
                _reloadPending = true;
            }
        }
        catch (Exception)
        {
            Error = "La liste des applis au démarrage n'a pas pu être lue à cause " +
                    "d'une erreur inattendue. Actualise pour réessayer.";
        }
        finally
        {
            _cts = null;
            cts.Dispose();
            // This is reset here so a later cancellation that doesn't come from hiding the page,
            // such as one from Analyser tout, never queues a reload.
            _hiddenDuringLoad = false;
            IsLoading = false;
            RefreshCommands();
        }
        // This handles a page hidden during a read and shown again before the read ended.
        // PageShownAsync returned the cancelled read's task, so the restart is awaited here to
        // keep that task pending until the fresh read is done.
        if (_reloadPending && _visibleCount > 0)
        {
            _reloadPending = false;
            await LoadCoreAsync();
        }
    }

    /// <summary>Pose un résultat de lecture : bâtit les lignes, retire les
    /// remarques vides ou en doublon, puis reconstruit les groupes.</summary>
    private void Apply(StartupScan scan)
    {
        // A missing list reads as empty, and null entries are dropped.
        _rows = (scan.Entries ?? Array.Empty<StartupEntry>())
            .Where(e => e is not null)
            .Select(e => new StartupRowViewModel(this, e))
            .ToList();

        // Blank notes are removed. Duplicates are removed by exact text while keeping first-seen
        // order. No remaining note gives null, which hides the notes banner.
        var notes = (scan.Notes ?? Array.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();
        NotesText = notes.Count == 0 ? null : string.Join("\n", notes);

        Rebuild();
    }

    /// <summary>Construit les groupes depuis les lignes : filtre, tri par
    /// titre puis par source sans tenir compte de la casse. Les groupes vides
    /// sont omis. Le résumé reprend ce qui est affiché.</summary>
    private void Rebuild()
    {
        // Sorting is culture-aware and ignores case, so "édition" sorts next to "Edition".
        var styles = StringComparer.Create(Fr.Culture, true);
        Groups.Clear();
        // Only categories listed in CategoryOrder get a group. Rows of any other category stay
        // counted in the summary but are not shown.
        foreach (var (category, label) in CategoryOrder)
        {
            var sorted = _rows
                .Where(r => r.Entry.Category == category)
                .OrderBy(r => r.Title, styles)
                .ThenBy(r => r.SourceLine, styles)
                .ToList();
            if (sorted.Count > 0)
            {
                Groups.Add(new StartupGroupViewModel(label, sorted));
            }
        }

        UpdateSummary();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    /// <summary>Résumé du bas de page, un compte de toutes les lignes
    /// actuelles et de celles qui démarrent encore avec Windows.</summary>
    private void UpdateSummary()
    {
        var total = _rows.Count;
        var active = _rows.Count(r => r.IsEnabled);
        // Plural marks only appear above one. For example, 3 rows with 1 enabled give "3 entrées ·
        // 1 active", and 0 rows give "0 entrée · 0 active".
        SummaryText = $"{Fr.Count(total)} entrée{(total > 1 ? "s" : "")} · " +
                      $"{Fr.Count(active)} active{(active > 1 ? "s" : "")}";
    }

    /// <summary>Retient la dernière bascule lancée.</summary>
    internal void Track(Task task) => Toggling = task;

    /// <summary>L'utilisateur a basculé l'interrupteur : l'affichage revient
    /// à l'état confirmé et la bascule demandée part, suivie par
    /// Toggling.</summary>
    internal void ToggleFromSwitch(StartupRowViewModel row)
    {
        // ToggleCoreAsync does nothing when the target equals row.IsEnabled. The target is
        // therefore taken before the display is reset to the confirmed state, which it keeps until
        // the reread.
        var wanted = !row.IsEnabled;
        row.ShowConfirmedState();
        Track(ToggleAsync(row, wanted));
    }

    /// <summary>Bascule une ligne via son interrupteur, sans effet si la
    /// ligne n'en a pas, si son état est incertain ou si une autre bascule ou
    /// une lecture tourne. Une entrée Ne pas désactiver ne se désactive pas
    /// ici. La ligne porte ensuite l'état relu, ou la cause.</summary>
    public Task ToggleAsync(StartupRowViewModel row, bool enabled)
        => ToggleCoreAsync(row, enabled, false);

    /// <summary>Désactive une entrée marquée dans sa famille Ne pas désactiver,
    /// après la deuxième confirmation explicite.</summary>
    public async Task DisableAnywayAsync(StartupRowViewModel row)
    {
        // These are checked before the dialog so that no confirmation is shown for an action that
        // could not start.
        if (!CanStartToggle || !row.CanDisableAnyway) return;
        var remark = row.RequiresAdmin ? InstallRemark() : null;
        var dialog = StartupConfirmViewModel.DisableAnyway(
            row.Title, row.DoNotDisableReason, row.RequiresAdmin, remark);
        bool accepted;
        // A dialog that throws counts as a refusal.
        try { accepted = await _confirm.ConfirmAsync(dialog) && dialog.IsConfirmed; }
        catch (Exception) { accepted = false; }
        if (!accepted) return;
        var current = CurrentRowFor(row);
        if (current is null || !CanStartToggle)
        {
            // Un chargement a repris pendant la confirmation : la liste a été
            // reconstruite, l'action précisément confirmée ne doit pas partir
            // sur une valeur relue depuis.
            Error = ListChangedText;
            return;
        }
        // The reread row may no longer allow this action. In that case it stops without a message.
        if (!current.CanDisableAnyway) return;
        await ToggleCoreAsync(current, false, true);
    }

    /// <summary>La même entrée dans la liste affichée maintenant, pour agir
    /// sur sa valeur actuelle après la confirmation.</summary>
    private StartupRowViewModel? CurrentRowFor(StartupRowViewModel row)
    {
        // The same instance still in the list means no reload happened during the confirmation.
        if (_rows.Contains(row)) return row;
        // Sinon, une ligne de même source, de même nom et de même identité
        // vérifiée, jamais un simple nom qui peut réapparaître ailleurs sans
        // rapport.
        return _rows.FirstOrDefault(r =>
            r.Source == row.Source
            && string.Equals(r.Name, row.Name, StringComparison.OrdinalIgnoreCase)
            && StartupToggleRequest.IsHash(r.Entry.Identity)
            && string.Equals(r.Entry.Identity, row.Entry.Identity, StringComparison.Ordinal));
    }

    private async Task ToggleCoreAsync(
        StartupRowViewModel row, bool enabled, bool confirmedDoNotDisable)
    {
        // A row with no switch, an uncertain state, or already in the requested state is left
        // untouched. A concurrent toggle or read also makes this a no-op.
        if (!CanStartToggle || !row.HasSwitch || row.IsUnverifiable
            || row.IsEnabled == enabled)
        {
            return;
        }
        if (!enabled && row.IsDoNotDisable && !confirmedDoNotDisable)
        {
            return;
        }

        // These are set before the first await, so a second toggle is refused and any load
        // requested meanwhile is queued until the end.
        IsToggling = true;
        row.IsBusy = true;
        row.Message = null;
        RefreshCommands();
        try
        {
            var entry = row.Entry;
            (Attempt Kind, string? Reason)? outcome =
                row.RequiresAdmin
                    ? await ToggleMachineAsync(
                        row, entry, enabled, confirmedDoNotDisable)
                    : await ToggleUserAsync(entry, enabled);
            // A null outcome means the administrator confirmation was dismissed. In that case
            // there is no reread and no journal entry.
            if (outcome is { } o)
            {
                await ConcludeAsync(row, entry, enabled, o.Kind, o.Reason);
            }
            // Sinon, la confirmation a été annulée, la ligne garde son état.
        }
        catch (Exception)
        {
            row.Message = "La modification n'a pas pu être faite à cause d'une " +
                          "erreur inattendue. Actualise la liste et réessaie.";
        }
        finally
        {
            // IsToggling must be cleared here, before the queued load below runs.
            row.IsBusy = false;
            IsToggling = false;
            // Réaffiche l'état confirmé de la ligne.
            row.ShowConfirmedState();
            UpdateSummary();
            RefreshCommands();
        }
        // IsToggling is already false at this point, so LoadAsync starts a real read here instead
        // of queuing again.
        if (_loadAfterToggle)
        {
            _loadAfterToggle = false;
            var queued = _queuedLoad;
            _queuedLoad = null;
            // TrySetResult sits in the finally so callers waiting on the queued task are released
            // even if the reload throws.
            try { await LoadAsync(); }
            finally { queued?.TrySetResult(); }
        }
    }

    /// <summary>Bascule d'une entrée de l'utilisateur : aucun droit
    /// d'administrateur. Le résultat porte ce qui s'est passé pour la ligne
    /// et pour le journal.</summary>
    private async Task<(Attempt, string?)?> ToggleUserAsync(
        StartupEntry entry, bool enabled)
    {
        // Jamais sur le fil de l'interface.
        var result = await Task.Run(() => _toggler.Set(entry, enabled));
        return result.IsOk
            ? (Attempt.Ok, null)
            : (Attempt.Failed,
               string.IsNullOrWhiteSpace(result.Reason)
                   ? "la modification a été refusée."
                   : result.Reason);
    }

    /// <summary>Bascule d'une entrée qui demande les droits d'administrateur :
    /// confirmation explicite, sauf si elle a déjà été donnée, puis
    /// élévation.</summary>
    private async Task<(Attempt, string?)?> ToggleMachineAsync(
        StartupRowViewModel row, StartupEntry entry, bool enabled,
        bool alreadyConfirmed)
    {
        // DisableAnywayAsync has already shown a dialog that covers administrator rights, so it
        // skips this second prompt.
        if (!alreadyConfirmed)
        {
            var dialog = StartupConfirmViewModel.Admin(row.Title, enabled, InstallRemark());
            if (!await _confirm.ConfirmAsync(dialog) || !dialog.IsConfirmed)
            {
                return null;
            }
        }

        // This is not tied to the read's cancellation source, so Cancel and leaving the page do
        // not interrupt an elevated change.
        var outcome = await _elevation.SetAsync(
            entry, enabled, CancellationToken.None);
        // Any outcome outside the three known ones becomes Unknown. ConcludeAsync then reports it
        // as unconfirmed unless the reread shows the wanted state.
        return outcome.Outcome switch
        {
            StartupElevationOutcome.Ok => (Attempt.Ok, null),
            StartupElevationOutcome.Declined => (Attempt.Declined, "Élévation refusée"),
            StartupElevationOutcome.Failed =>
                (Attempt.Failed, string.IsNullOrWhiteSpace(outcome.Message)
                    ? "la modification a été refusée."
                    : outcome.Message),
            _ => (Attempt.Unknown, outcome.Message),
        };
    }

    /// <summary>Relit la nouvelle valeur par une nouvelle lecture et pose le
    /// message de la ligne. Le résultat est confirmé par cette valeur, jamais
    /// par la réussite prétendue de l'appel.</summary>
    private async Task ConcludeAsync(
        StartupRowViewModel row, StartupEntry entry, bool wanted,
        Attempt kind, string? reason)
    {
        StartupEntry? reread = null;
        try
        {
            // Relit toutes les entrées pour retrouver celle-ci.
            var scan = await Task.Run(() => _reader.Read());
            // The match uses source plus case-insensitive name, and the first hit wins. Identity
            // is not compared here.
            reread = scan.Entries?.FirstOrDefault(e =>
                e.Source == entry.Source
                && string.Equals(e.Name, entry.Name, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            reread = null;
        }

        if (reread is not null)
        {
            row.Update(reread);
        }

        var place = StartupRowViewModel.SourceLabelOf(entry.Source);
        var line = $"Démarrage, {entry.DisplayName} ({place}) : ";
        string outcome;
        string? actionReason = null;
        var acted = false;
        // A reread that shows the wanted state counts as done even when the call reported
        // Declined, Failed or Unknown. For example, an Unknown outcome whose reread shows the
        // entry disabled is journaled as "activée → désactivée (résultat non confirmé, état relu)"
        // with Verified true.
        if (reread is not null && reread.Enabled == wanted)
        {
            acted = true;
            // entry was captured before row.Update, so this side still shows the state from before
            // the change.
            outcome = line + State(entry.Enabled) + " → " + State(reread.Enabled)
                      + (kind == Attempt.Ok ? "" : " (résultat non confirmé, état relu)");
        }
        else if (reread is not null
                 && kind is Attempt.Declined or Attempt.Failed)
        {
            // L'action a été refusée ou a échoué et l'entrée n'a pas pris
            // l'état demandé.
            actionReason = reason;
            outcome = line + (wanted ? "activation" : "désactivation")
                      + " " + (kind == Attempt.Declined ? "annulée (droits refusés)" : "échouée");
            row.Message = kind == Attempt.Declined
                ? DeclinedText
                : "Pas modifiée : " + reason;
        }
        else if (reread is null)
        {
            // Without a reason from the call, the journal gets the same text as the row.
            actionReason = reason ?? GoneText;
            outcome = line + "résultat non confirmé, entrée introuvable à la relecture";
            row.Message = GoneText;
        }
        else
        {
            var stateNow = "Résultat non confirmé, état relu : " + State(reread.Enabled);
            actionReason = reason ?? stateNow;
            outcome = line + stateNow;
            row.Message = stateNow;
        }

        // Reason is left null whenever the new state was verified. A null command is journaled as
        // an empty string.
        var entryForJournal = new StartupActionEntry(
            Title: outcome,
            Path: entry.Command ?? "",
            Success: acted,
            Error: acted ? null : actionReason);
        try
        {
            await Task.Run(() => _journal.Record(entryForJournal));
        }
        catch (Exception)
        {
            // Le journal est un aide-mémoire : une écriture impossible ne
            // doit pas faire semblant que l'action a échoué, le message de
            // la ligne dit déjà ce qui s'est passé.
        }
    }

    private static string State(bool enabled) => enabled ? "activée" : "désactivée";

    /// <summary>Ouvre le Planificateur de tâches pour une entrée de la famille
    /// Tâche programmée, avec la bannière si l'outil ne démarre pas.</summary>
    internal void OpenTaskScheduler(StartupRowViewModel row)
    {
        if (IsDemo)
        {
            row.Message = DemoTaskSchedulerText;
            return;
        }
        SystemToolOutcome opened;
        // A launcher that throws is handled like one that didn't start without giving a message,
        // so the default text is shown.
        try { opened = _tools.Open("taskschd.msc"); }
        catch (Exception) { opened = new SystemToolOutcome(false, null); }
        if (!opened.Started)
        {
            Error = opened.Error
                ?? "Le Planificateur de tâches n'a pas pu s'ouvrir. Cherche-le dans le menu Démarrer.";
        }
    }

    private void RefreshCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        // Row commands are refreshed too, so they re-evaluate whenever loading or toggling
        // changes.
        foreach (var row in _rows)
        {
            row.RefreshCommands();
        }
    }

    /// <summary>Tâche rendue aux lectures demandées pendant une bascule ; elle
    /// se termine après la relecture qui suit la bascule.</summary>
    private TaskCompletionSource? _queuedLoad;

    /// <summary>Une lecture s'est posée pendant une bascule et attend sa fin
    /// pour relancer, voir LoadAsync.</summary>
    private bool _loadAfterToggle;

    private enum Attempt
    {
        Ok,
        Declined,
        Failed,
        Unknown,
    }

    /// <summary>Ordre des groupes à l'écran, et texte de chaque en-tête. Les
    /// entrées indispensables passent en tête. Les cas inconnus restent
    /// visibles dans leur propre groupe à la fin.</summary>
    private static readonly (StartupCategory Category, string Label)[] CategoryOrder =
    {
        (StartupCategory.Indispensable, "Indispensables"),
        (StartupCategory.Launcher, "Launchers"),
        (StartupCategory.Overlay, "Overlays"),
        (StartupCategory.Outil, "Outils"),
        (StartupCategory.Inconnu, "Inconnues"),
    };
}
