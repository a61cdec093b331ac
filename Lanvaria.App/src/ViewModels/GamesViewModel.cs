/*
 * Loads the installed games from an IGameLibraryService and shows them sorted by size, name or
 * last launch. LoadAsync and library change notifications both run LoadCoreAsync, which fetches a
 * result, builds rows on the thread pool in Prepare (threshold, cached estimates, analyzer flags,
 * badges, dependents, folder checks), then applies them and rebuilds Rows. After an applied load,
 * StartEstimates runs EstimateAsync, which fills missing last-launch dates from folder file times,
 * caches them per result and patches rows in place. A visibility counter and an analysis hold
 * decide when loads and estimates are cancelled or resumed. UninstallAsync rechecks dependencies,
 * asks for confirmation, starts the uninstall, journals the outcome and keeps a status that
 * outlives reloads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Games;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Vue « Jeux installés » : lit les launchers et classe les jeux par espace pris et par
/// date de lancement.
///
/// <para>Les identifiants de jeu se comparent en ordinal ; le tri par nom utilise la
/// culture française sans tenir compte de la casse.</para>
/// </summary>
public sealed partial class GamesViewModel : ObservableObject
{
    /// <summary>
    /// Bounds for the threshold in Prepare: a provider value below 1 falls back to 6, and one above
    /// 36 is cut to 36.
    /// </summary>
    public const int DefaultStaleMonths = 6;
    public const int MaxStaleMonths = 36;
    public const string PrimaryText = "Actualiser";
    public const string NoGamesTitle = "Aucun jeu détecté";
    public const string LaunchedStatus = "Désinstallation lancée, actualise quand c'est terminé";
    public const string IncompleteTitle = "Liste peut-être incomplète";
    public const string RefreshStoppedText = "Actualisation arrêtée : la liste affichée est celle d'avant.";

    private readonly IGameLibraryService _library;
    private readonly IGameUninstallDialogService _dialogs;
    private readonly IGameUninstallLauncher _launcher;
    private readonly IGameActionJournal _journal;
    private readonly IShellActions _shell;
    /// <summary>
    /// Receives the cacheIniReads flag of MachineDependencies: Prepare passes true for the batch of
    /// rows, while UninstallAsync passes false so that it reads the files again.
    /// </summary>
    private readonly Func<bool, DependencyGraph> _dependencies;
    private readonly Func<int> _staleMonths;
    private readonly Func<DateTime> _now;
    private readonly Func<string, bool> _folderExists;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Returns a date for a folder, or null; the default asks LastWriteEstimator with its default
    /// limits.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<DateTime?>> _estimate;
    /// <summary>
    /// Source of the load in progress, or null between loads; Cancel and PageShownAsync read it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Non-null while an estimation pass is the current one; StartEstimates refuses to start a
    /// second pass while it is set.
    /// </summary>
    private CancellationTokenSource? _estimateCts;
    /// <summary>
    /// Result last applied; it keys the estimate cache and lets OnLibraryChanged ignore a
    /// notification for a list that is already shown.
    /// </summary>
    private GameLibraryResult? _shownResult;

    /// <summary>Dernières estimations par résultat de lecture : accélère aussi une actualisation.</summary>
    private readonly ConditionalWeakTable<GameLibraryResult, Dictionary<InstalledGame, DateTime?>> _estimates = new();

    /// <summary>
    /// État mémorisé par jeu entre deux rechargements : « Désinstallation lancée » doit survivre
    /// à l'actualisation qui suit.
    /// </summary>
    private readonly Dictionary<string, string> _statuses = new(StringComparer.Ordinal);

    public GamesViewModel(IGameLibraryService library,
                          IGameUninstallDialogService dialogs,
                          IGameUninstallLauncher launcher,
                          IGameActionJournal journal,
                          IShellActions shell,
                          IUiDispatcher ui,
                          Func<bool, DependencyGraph>? dependencies = null,
                          Func<int>? staleMonths = null,
                          Func<DateTime>? nowUtc = null,
                          Func<string, bool>? folderExists = null,
                          Func<string, CancellationToken, Task<DateTime?>>? estimate = null)
    {
        _ui = ui;
        _estimate = estimate ?? ((folder, ct) => LastWriteEstimator.EstimateAsync(folder, EstimateLimits.Default, ct));
        _library = library;
        _dialogs = dialogs;
        _launcher = launcher;
        _journal = journal;
        _shell = shell;
        _dependencies = dependencies ?? MachineDependencies;
        _staleMonths = staleMonths ?? (() => DefaultStaleMonths);
        _now = nowUtc ?? (() => DateTime.UtcNow);
        _folderExists = folderExists ?? Directory.Exists;

        SortOptions = new[]
        {
            new GameSortOption(GameSort.Size, "Taille"),
            new GameSortOption(GameSort.Name, "Nom"),
            new GameSortOption(GameSort.LastPlayed, "Dernier lancement")
        };
        // Assigning the backing field directly skips OnSelectedSortChanged, so no RebuildRows runs
        // on the still empty list.
        _selectedSort = SortOptions[0];

        // Goes through the UI dispatcher, so OnLibraryChanged and the state it touches run
        // wherever _ui posts to rather than on the thread that raised Changed.
        _library.Changed += (_, _) => _ui.Post(OnLibraryChanged);
    }

    /// <summary>Graphe de dépendances lu depuis les règles livrées avec l'app, pour cette machine.</summary>
    public static DependencyGraph MachineDependencies(bool cacheIniReads) =>
        new(DependencyRulesLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules")),
            PathExpander.ForCurrentMachine(Array.Empty<string>()), cacheIniReads);

    /// <summary>
    /// Task of the latest load; while one runs, LoadAsync and PageShownAsync hand back this same
    /// task instead of starting another.
    /// </summary>
    public Task Loading { get; private set; } = Task.CompletedTask;

    /// <summary>Passe d'estimation en cours ou terminée, que « Analyser tout » attend.</summary>
    public Task Estimation { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Sorted view rebuilt in full by RebuildRows; _all holds the same row objects unsorted.
    /// </summary>
    public ObservableCollection<GameRowViewModel> Rows { get; } = new();

    /// <summary>Jeux retenus pour ce résultat, avant tri : recalculer le tri n'a rien à relire.</summary>
    private List<GameRowViewModel> _all = new();

    /// <summary>
    /// Clamped threshold of the last applied result; EstimateAsync reuses it so that estimated rows
    /// are judged like the others.
    /// </summary>
    public int StaleMonths { get; private set; } = DefaultStaleMonths;

    public bool IsBusy => IsLoading || IsUninstalling;

    public bool HasRows => Rows.Count > 0;

    public bool ShowEmptyState => !HasRows && !IsLoading;

    /// <summary>
    /// Until a first Apply sets HasLoaded, the title tells a running first read apart from a list
    /// never read.
    /// </summary>
    public string EmptyTitle => !HasLoaded
        ? (IsLoading ? "Lecture des launchers…" : "Jeux pas encore lus")
        : NoGamesTitle;

    public string EmptyHint => HasLoaded
        ? "Aucun jeu n'a été trouvé chez Steam, Epic, Ubisoft Connect, Rockstar, Battle.net, Riot ni dans les logiciels installés."
        : "Lance « Actualiser » (F5) : Lanvaria lit les launchers sans rien modifier.";

    public string SummaryText
    {
        get
        {
            // Sums the sizes of every retained row; the singular noun is used for 0 or 1 game, so
            // 3 games read "3 jeux".
            var total = Saturating.Sum(_all.Select(r => r.Size));
            var count = _all.Count;
            return $"{Fr.Count(count)} {(count > 1 ? "jeux" : "jeu")} · {ByteFormat.Format(total)}";
        }
    }

    /// <summary>
    /// The generated IsLoading setter also raises change notifications for the computed properties
    /// that depend on it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(ShowEmptyState), nameof(EmptyTitle), nameof(EmptyHint))]
    private bool _isLoading;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyTitle), nameof(EmptyHint), nameof(ShowEmptyState))]
    private bool _hasLoaded;

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isUninstalling;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsErrorOpen))] private string? _error;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsInfoOpen))] private string? _infoMessage;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsIncomplete))] private string? _incompleteText;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasNotes))] private string? _notesText;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasRefreshNotice))] private string? _refreshNotice;
    [ObservableProperty] private bool _isEstimating;

    /// <summary>
    /// Only closing matters: setting false clears Error, and setting true does nothing since there
    /// is no message to show.
    /// </summary>
    public bool IsErrorOpen
    {
        get => Error is not null;
        set { if (!value) Error = null; }
    }

    public bool IsInfoOpen
    {
        get => InfoMessage is not null;
        set { if (!value) InfoMessage = null; }
    }

    public bool IsIncomplete => IncompleteText is not null;
    public bool HasNotes => NotesText is not null;
    public bool HasRefreshNotice => RefreshNotice is not null;

    public IReadOnlyList<GameSortOption> SortOptions { get; }

    [ObservableProperty] private GameSortOption _selectedSort;

    /// <summary>
    /// A new sort only reorders _all into Rows; nothing is read again.
    /// </summary>
    partial void OnSelectedSortChanged(GameSortOption value) => RebuildRows();

    /// <summary>
    /// Shows minus hides, kept at zero or above; loads and estimates are cancelled only when it
    /// falls to zero.
    /// </summary>
    private int _visibleCount;
    /// <summary>
    /// Set when the page reappears while a cancelled load is still finishing; LoadCoreAsync checks
    /// it once that load ends.
    /// </summary>
    private bool _reloadWhenDone;
    /// <summary>
    /// A refresh cut short because the page was hidden; the next PageShownAsync runs it again as a
    /// refresh.
    /// </summary>
    private bool _refreshPending;
    /// <summary>
    /// Tells LoadCoreAsync that its cancellation came from hiding the page, not from the user;
    /// reset at the start and end of each load.
    /// </summary>
    private bool _hiddenDuringLoad;
    /// <summary>
    /// Number of AnalyzeForAllAsync calls in progress; while above zero, PageHidden leaves loads
    /// and estimates running.
    /// </summary>
    private int _heldByAnalysis;
    /// <summary>
    /// Incremented by each Apply; AnalyzeForAllAsync compares it before and after its load to see
    /// whether anything was applied.
    /// </summary>
    private int _applied;

    /// <summary>
    /// Octets des jeux non lancés depuis le seuil.
    /// </summary>
    public long StaleBytes =>
        Saturating.Sum(_all.Where(r => r.IsStale).Select(r => r.Size));

    /// <summary>
    /// Levé quand l'espace qui peut se libérer change (actualisation terminée, estimation
    /// qui se confirme). La vue en recalcule le plan d'« Analyser tout ».
    /// </summary>
    public event EventHandler? RecoverableChanged;

    /// <summary>
    /// Disabled while a load or an uninstall runs.
    /// </summary>
    private bool CanRefresh() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => LoadAsync(refresh: true);

    /// <summary>Actualise sans attendre la fin du chargement.</summary>
    public void Refresh()
    {
        // The task is discarded; LoadCoreAsync catches load failures itself and reports them
        // through Error or RefreshNotice.
        if (CanRefresh()) _ = LoadAsync(refresh: true);
    }

    public void Cancel()
    {
        // Cancels the load only, not the estimates, and tolerates a source already disposed by
        // LoadCoreAsync's finally.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public Task EnsureLoadedAsync()
    {
        // Only the very first load is started here; during a load it returns a completed task, not
        // Loading.
        if (!HasLoaded && !IsLoading) return LoadAsync();
        return Task.CompletedTask;
    }

    /// <summary>
    /// La page devient visible : charge la liste si elle ne l'est pas encore, reprend une
    /// actualisation mise en attente pendant que la page était cachée, ou relance les
    /// estimations. Un chargement annulé encore en cours est relancé à sa fin.
    /// </summary>
    public Task PageShownAsync()
    {
        // Counted first, so that a load finishing after this call sees the page as visible.
        _visibleCount++;

        if (IsLoading)
        {
            // A cancelled load cannot be resumed, so LoadCoreAsync is asked to start a new one
            // when it ends; the caller waits for the current task meanwhile.
            if (_cts is { IsCancellationRequested: true }) _reloadWhenDone = true;
            return Loading;
        }

        if (_refreshPending)
        {
            _refreshPending = false;
            // The pending flag is cleared before reloading, so that a second show does not start
            // the refresh twice.
            return LoadAsync(refresh: true);
        }

        if (!HasLoaded) return LoadAsync();

        // Already loaded: only the estimates that PageHidden cancelled are resumed, and games
        // already in the cache are skipped.
        StartEstimates();
        return Task.CompletedTask;
    }

    public void PageHidden()
    {
        // An unmatched hide does not push the counter below zero.
        if (_visibleCount > 0) _visibleCount--;
        // Another visible instance or a running analysis keeps the work alive.
        if (_visibleCount > 0 || _heldByAnalysis > 0) return;
        _reloadWhenDone = false;
        // Lets LoadCoreAsync turn this cancellation into a pending refresh instead of a notice.
        if (IsLoading) _hiddenDuringLoad = true;
        Cancel();
        CancelEstimates();
    }

    /// <summary>
    /// Actualise puis estime pour « Analyser tout », en gardant la page active de bout en
    /// bout même si elle devient cachée au milieu : sans ça, le changement de page
    /// annulerait les lectures.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeForAllAsync(CancellationToken ct)
    {
        // Returns before taking the hold, so that a call already cancelled changes nothing.
        if (ct.IsCancellationRequested) return PageAnalysisOutcome.Cancelled;
        _heldByAnalysis++;
        try
        {
            // The caller's token cancels both the load and the estimates; the registration ends
            // with the try block.
            using var registration = ct.Register(() => { Cancel(); CancelEstimates(); });
            var before = _applied;
            // If a load is already running, this awaits that load, which may not be a refresh.
            await LoadAsync(refresh: true);

            if (ct.IsCancellationRequested) return PageAnalysisOutcome.Cancelled;
            if (Error is not null) return PageAnalysisOutcome.Failed;
            // No Apply happened, for example because Cancel stopped the load, so there is nothing
            // to analyse.
            if (_applied == before) return PageAnalysisOutcome.Cancelled;

            // Les jeux dont la date de lancement manque sont estimés avant de conclure :
            // quitter sans attendre les annulerait, et le seuil n'aurait rien à proposer.
            StartEstimates();
            // If StartEstimates found nothing to do, this awaits the previous pass, which may
            // still be running or already finished.
            await Estimation;
            return ct.IsCancellationRequested ? PageAnalysisOutcome.Cancelled : PageAnalysisOutcome.Done;
        }
        finally
        {
            _heldByAnalysis--;
        }
    }

    /// <param name="refresh">True pour relire les launchers (actualisation explicite).</param>
    public Task LoadAsync(bool refresh = false)
    {
        // Callers share the running load whatever refresh flag they pass.
        if (IsLoading) return Loading;
        return Loading = LoadCoreAsync(refresh, null);
    }

    /// <summary>
    /// Les launchers viennent de changer (typiquement Steam après la désinstallation
    /// lancée) : la liste se met à jour sans qu'on clique « Actualiser ». Ignoré pendant
    /// un chargement en cours.
    /// </summary>
    private void OnLibraryChanged()
    {
        // Skipped during a load, when the library has no result yet, or when that exact result is
        // already shown.
        if (IsLoading || _library.Current is not { } result || ReferenceEquals(result, _shownResult)) return;
        // The given result is applied without reading the library again, and refresh false means a
        // cancellation shows no notice.
        Loading = LoadCoreAsync(false, result);
    }

    /// <summary>
    /// The awaits do not use ConfigureAwait(false), so Apply and the property changes resume on the
    /// captured context.
    /// </summary>
    private async Task LoadCoreAsync(bool refresh, GameLibraryResult? given)
    {
        // Each load owns its source; _cts only exposes it to Cancel.
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsLoading = true;
        Error = null;
        RefreshNotice = null;
        _hiddenDuringLoad = false;
        // Estimates for the previous result would patch rows that this load is about to replace.
        CancelEstimates();
        RefreshCommands();

        var applied = false;
        GameLibraryResult? result = null;
        try
        {
            result = given ?? await _library.GetAsync(refresh, cts.Token);
            // Prepare itself ignores the token; the token only prevents a queued Prepare from
            // starting.
            var prepared = await Task.Run(() => Prepare(result), cts.Token);
            // A cancellation that lands during Prepare still discards its rows.
            cts.Token.ThrowIfCancellationRequested();
            Apply(result, prepared);
            applied = true;
        }
        catch (OperationCanceledException)
        {
            // Only a refresh over a list already shown reports anything; a cancelled first load
            // leaves the empty state. Hidden means the refresh is retried on the next show,
            // otherwise the notice says the old list remains.
            if (refresh && HasLoaded)
            {
                if (_hiddenDuringLoad) _refreshPending = true;
                else RefreshNotice = RefreshStoppedText;
            }
        }
        catch (Exception)
        {
            // The previous list stays displayed because Apply did not run.
            Error = "La liste des jeux n'a pas pu être lue à cause d'une erreur inattendue. Actualise pour réessayer.";
        }
        finally
        {
            // The field is cleared before Dispose, so that a later Cancel does not reach this
            // source through it.
            _cts = null;
            cts.Dispose();
            _hiddenDuringLoad = false;
            IsLoading = false;
            RefreshCommands();
        }

        if (_reloadWhenDone)
        {
            _reloadWhenDone = false;
            // Reloads only for a visible page when nothing was ever loaded or a refresh applied
            // nothing; for example, a cancelled first load becomes a plain load, since refresh
            // needs HasLoaded.
            if (_visibleCount > 0 && (!HasLoaded || (refresh && !applied)))
            {
                _refreshPending = false;
                // Awaited, so the task stored in Loading also covers the rerun.
                await LoadCoreAsync(refresh: refresh && HasLoaded, null);
                return;
            }
        }

        // After a load caused by a library change, estimates only start if the page is visible.
        if (applied && (given is null || _visibleCount > 0)) StartEstimates();
    }

    private sealed record Prepared(int Months, IReadOnlyList<GameRowViewModel> Rows, IReadOnlyList<string> Notes);

    /// <summary>
    /// Prépare les lignes hors du thread d'UI : seuil, dates déjà estimées, badges,
    /// dépendances et existence des dossiers demandent des accès disque par jeu.
    /// </summary>
    private Prepared Prepare(GameLibraryResult result)
    {
        // A provider that throws or returns out of range falls back: -2 gives 6, 48 gives 36.
        int months;
        try { months = _staleMonths(); } catch (Exception) { months = DefaultStaleMonths; }
        if (months < 1) months = DefaultStaleMonths;
        else if (months > MaxStaleMonths) months = MaxStaleMonths;
        var now = _now();

        // Null entries are dropped; games and source then share indices, which the row loop relies
        // on to pair each original with its possibly estimated copy.
        var games = result.Games.Where(g => g is not null).ToList();
        Dictionary<InstalledGame, DateTime?> cache;
        // Prepare runs on the thread pool while StartEstimates uses the same table, hence the
        // lock; the reference comparer keeps records that are equal in value as separate entries.
        lock (_estimates) cache = _estimates.GetValue(result, _ => new(ReferenceEqualityComparer.Instance));
        Dictionary<InstalledGame, DateTime?> known;
        // Works on a snapshot, so that EstimateAsync can keep writing to the cache meanwhile.
        lock (cache) known = new Dictionary<InstalledGame, DateTime?>(cache, ReferenceEqualityComparer.Instance);
        // Only a cached date replaces the game; a cached null, from a failed estimate, leaves it
        // unchanged.
        var source = games.Select(g => known.TryGetValue(g, out var d) && d is { } whenUtc ? Estimated(g, whenUtc) : g).ToList();
        var flags = GameAnalyzer.Analyze(source, months, now);

        var notes = new List<string>();
        DependencyGraph? deps = null;
        // A rules failure adds a note and leaves every row without dependents.
        try { deps = _dependencies(true); }
        catch (Exception) { notes.Add("Les dépendances (FiveM, BakkesMod…) n'ont pas pu être vérifiées : le fichier rules\\dependencies.json est illisible."); }

        var rows = new List<GameRowViewModel>(source.Count);
        for (var i = 0; i < source.Count; i++)
        {
            var game = source[i];
            // A game missing from the analyzer's flags gets neutral flags: not stale, no
            // duplicate, no test server.
            var f = flags.TryGetValue(game, out var value) ? value : new GameFlags(false, null, null);
            IReadOnlyList<string> dependents;
            // A failure for one game empties its dependents without stopping the others.
            try { dependents = (IReadOnlyList<string>?)deps?.DependentsOf(game).Select(d => d.Message).ToList() ?? Array.Empty<string>(); }
            catch (Exception) { dependents = Array.Empty<string>(); }
            bool reachable;
            // A blank path or a failing check counts as unreachable.
            try { reachable = !string.IsNullOrWhiteSpace(game.InstallPath) && _folderExists(game.InstallPath); }
            catch (Exception) { reachable = false; }
            // The row keeps the launcher's original game next to the displayed one, so that the
            // cache stays keyed by the original.
            rows.Add(new GameRowViewModel(this, games[i], game, Badges(game, f, flags, source, months), dependents, reachable, f.Stale, now));
        }

        notes.AddRange(result.Notes ?? Array.Empty<string>());
        if (deps is not null) notes.AddRange(deps.Notes);
        // The same note coming from the library and from the rules is shown once.
        return new(months, rows, notes.Distinct().ToList());
    }

    private static IReadOnlyList<GameBadge> Badges(InstalledGame g, GameFlags f, IReadOnlyDictionary<InstalledGame, GameFlags> all, IReadOnlyList<InstalledGame> games, int months)
    {
        // The order of badges is stale, duplicate, test server, then update or install state;
        // EstimateAsync relies on the stale badge coming first.
        var badges = new List<GameBadge>();
        if (f.Stale) badges.Add(StaleBadge(g, months));
        if (f.DuplicateGroup is { } duplicateGroup)
        {
            // Every other game the analyzer placed in the same duplicate group.
            var others = games.Where(o => !ReferenceEquals(o, g) && all.TryGetValue(o, out var of) && of.DuplicateGroup == duplicateGroup).ToList();
            // Same name under another launcher means the same game installed twice; for instance
            // "Half-Life 2" and "half life 2" both give the key "halflife2".
            var sameName = others.Where(o => o.Launcher != g.Launcher && SameName(o.Name, g.Name)).ToList();
            badges.Add(sameName.Count > 0
                ? new GameBadge(GameBadgeKind.InstalledTwice, "Installé deux fois", "Aussi installé via " + string.Join(", ", sameName.Select(o => GameRowViewModel.LauncherLabel(o.Launcher)).Distinct()) + ".")
                : new GameBadge(GameBadgeKind.Duplicate, "Doublon de version", "Autre version installée : " + string.Join(", ", others.Select(o => $"{o.Name} ({GameRowViewModel.LauncherLabel(o.Launcher)})")) + "."));
        }
        if (f.TestServerOf is { } baseGame) badges.Add(new GameBadge(GameBadgeKind.TestServer, "Serveur de test", $"Serveur de test de « {baseGame.Name} », qui est aussi installé."));
        // A pending update takes precedence over installing, so only one of the two badges
        // appears.
        if (g.UpdatePending) badges.Add(new GameBadge(GameBadgeKind.UpdatePending, "Mise à jour en attente", "Le launcher doit encore mettre ce jeu à jour."));
        else if (g.Installing) badges.Add(new GameBadge(GameBadgeKind.Installing, "Installation en cours", "Le launcher ne considère pas ce jeu comme entièrement installé."));
        return badges;
    }

    private static GameBadge StaleBadge(InstalledGame g, int months)
    {
        var size = GameRowViewModel.SizeOrDash(g.SizeBytes);
        // An estimated date speaks of files left unchanged; a launcher date speaks of launches, or
        // says that no launch was recorded when the date is null.
        return g.Source == LastPlayedSource.FichierLePlusRecent
            ? new GameBadge(GameBadgeKind.Stale, $"Aucun fichier modifié depuis {months} mois", $"Aucun fichier de son dossier n'a changé depuis plus de {months} mois : ni lancé ni mis à jour, sans doute. " + $"Le désinstaller libérerait {size}.")
            : new GameBadge(GameBadgeKind.Stale, $"Non lancé depuis {months} mois", g.LastPlayedUtc is null ? "Le launcher n'a enregistré aucun lancement de ce jeu." : $"Pas lancé depuis plus de {months} mois : le désinstaller libérerait {size}.");
    }

    /// <summary>Copie le jeu avec sa date estimée : seuil, tri et badge d'ancienneté repris à l'identique.</summary>
    private static InstalledGame Estimated(InstalledGame g, DateTime whenUtc) =>
        g with { LastPlayedUtc = whenUtc, Source = LastPlayedSource.FichierLePlusRecent };

    /// <summary>
    /// Date des fichiers seulement pour les jeux dont le launcher n'a donné aucune date :
    /// un jeu jamais lancé n'apparaît jamais dans ses données, et c'est lui qui manque au
    /// seuil « à désinstaller ». Le tri et le nombre de jeux au seuil se complètent
    /// alors ; le badge le signale (<see cref="LastPlayedSource.FichierLePlusRecent"/>).
    /// </summary>
    private void StartEstimates()
    {
        // Does nothing during a load, while a pass is current, or before any result is shown.
        if (IsLoading || _estimateCts is not null || _shownResult is not { } result) return;
        Dictionary<InstalledGame, DateTime?> cache;
        lock (_estimates) cache = _estimates.GetValue(result, _ => new(ReferenceEqualityComparer.Instance));
        List<GameRowViewModel> pending;
        // Rows already tried are skipped; the cache also holds nulls for failures, so those are
        // not retried for this result.
        lock (cache) pending = _all.Where(r => r.NeedsEstimate && !cache.ContainsKey(r.Original)).ToList();
        // With nothing pending, Estimation keeps its previous task.
        if (pending.Count == 0) return;

        var cts = new CancellationTokenSource();
        _estimateCts = cts;
        // Estimation lets AnalyzeForAllAsync await this pass.
        Estimation = EstimateAsync(pending, cache, cts);
    }

    private void CancelEstimates()
    {
        var cts = _estimateCts;
        // The field is cleared first so that StartEstimates may start a new pass at once; the old
        // pass disposes its own source.
        _estimateCts = null;
        try { cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private async Task EstimateAsync(IReadOnlyList<GameRowViewModel> pending,
                                     Dictionary<InstalledGame, DateTime?> cache,
                                     CancellationTokenSource cts)
    {
        IsEstimating = true;
        var changed = false;
        try
        {
            // Folders are estimated one after another, and each row is checked against the token
            // before its read.
            foreach (var row in pending)
            {
                cts.Token.ThrowIfCancellationRequested();
                DateTime? when;
                // An OperationCanceledException is rethrown only when this pass's token was
                // cancelled; one from the estimator alone counts as a failure, and the date stays
                // null.
                try { when = await _estimate(row.Folder, cts.Token); }
                // Dossier illisible ou verrouillé : le jeu garde simplement sa ligne sans date.
                catch (OperationCanceledException) when (cts.IsCancellationRequested) { throw; }
                catch (Exception) { when = null; }
                // A date that arrives after cancellation is neither stored nor shown.
                cts.Token.ThrowIfCancellationRequested();

                // Storing null too keeps failed folders from being read again for this result.
                lock (cache) cache[row.Original] = when;
                if (when is not { } whenUtc) continue;

                var now = _now();
                var estimated = Estimated(row.Original, whenUtc);
                // Staleness is recomputed on a one-game list with the shown threshold.
                var stale = GameAnalyzer.Analyze(new[] { estimated }, StaleMonths, now)[estimated].Stale;
                var badges = row.Badges.Where(b => b.Kind != GameBadgeKind.Stale).ToList();
                // Any old stale badge is replaced, and the new one goes first, matching the order
                // Badges produces.
                if (stale) badges.Insert(0, StaleBadge(estimated, StaleMonths));
                row.ApplyEstimate(estimated, stale, badges, now);
                changed = true;
            }
        }
        catch (OperationCanceledException)
        {
            // Annulé : le finally fait le ménage.
            return;
        }
        finally
        {
            // Un seul estimateur à la fois : seul le dernier lancé remet l'indicateur à faux.
            if (ReferenceEquals(_estimateCts, cts))
            {
                // Only the pass that is still current clears the field and the indicator; if a
                // newer pass has started, the indicator stays on for it.
                _estimateCts = null;
                IsEstimating = false;
            }
            else if (_estimateCts is null) IsEstimating = false;
            // Each pass disposes its own source, whichever pass is current.
            cts.Dispose();
            if (changed)
            {
                // This runs even after a cancellation; only the last-launch sort depends on
                // estimated dates, so the other sorts keep their order.
                if (SelectedSort.Value == GameSort.LastPlayed) RebuildRows();
                OnPropertyChanged(nameof(StaleBytes));
                RecoverableChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Même nom, à la casse, aux espaces et à la ponctuation près.</summary>
    private static bool SameName(string a, string b) => Key(a) == Key(b) && Key(a).Length > 0;

    private static string Key(string name)
    {
        // A null or blank name gives an empty key, which SameName never treats as a match.
        if (string.IsNullOrWhiteSpace(name)) return "";
        var builder = new StringBuilder(name.Length);
        var normalized = name.ToLowerInvariant();
        foreach (var ch in normalized)
            if (char.IsLetterOrDigit(ch)) builder.Append(ch);
        return builder.ToString();
    }

    private void Apply(GameLibraryResult result, Prepared prepared)
    {
        StaleMonths = prepared.Months;
        _shownResult = result;
        // Lets AnalyzeForAllAsync tell an applied load from one that stopped.
        _applied++;
        _all = prepared.Rows.ToList();

        // Les états des jeux disparus sont oubliés.
        var ids = _all.Select(r => r.Game.Id).ToHashSet(StringComparer.Ordinal);
        // ToList makes a copy of the keys, since removing entries while enumerating them would
        // throw.
        foreach (var stale in _statuses.Keys.Where(id => !ids.Contains(id)).ToList()) _statuses.Remove(stale);
        // Brings back statuses such as LaunchedStatus onto the new row objects.
        foreach (var row in _all) if (_statuses.TryGetValue(row.Game.Id, out var status)) row.StatusText = status;

        var warnings = (result.Warnings ?? Array.Empty<string>()).Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
        // Warnings are shown only when the library reports an incomplete list; blank and duplicate
        // warnings are dropped.
        IncompleteText = result.Complete ? null : "Liste peut-être incomplète : un launcher n'a pas pu être lu en entier." + (warnings.Count > 0 ? "\n" + string.Join("\n", warnings) : "");
        NotesText = prepared.Notes.Count == 0 ? null : string.Join("\n", prepared.Notes);
        // An info message from before the reload is cleared.
        InfoMessage = null;
        HasLoaded = true;

        // Rows are rebuilt before the change notifications below, so that listeners see the new
        // list.
        RebuildRows();
        OnPropertyChanged(nameof(StaleMonths));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(StaleBytes));
        RecoverableChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RebuildRows()
    {
        // Comparer for French, ignoring case, created anew on each rebuild.
        var culture = StringComparer.Create(Fr.Culture, true);
        // Les jeux au dernier lancement inconnu passent en dernier : un jeu sans date
        // n'est pas un jeu « oublié ». À égalité, le nom départage.
        IEnumerable<GameRowViewModel> ordered = SelectedSort.Value switch
        {
            GameSort.Name => _all.OrderBy(r => r.Name, culture).ThenBy(r => r.LauncherText, culture),
            GameSort.LastPlayed => _all.OrderBy(r => r.Game.LastPlayedUtc is null ? 1 : 0).ThenBy(r => r.Game.LastPlayedUtc).ThenBy(r => r.Name, culture),
            _ => _all.OrderByDescending(r => r.Size).ThenBy(r => r.Name, culture)
        };

        // Cleared and filled again rather than moved, so bound views see a reset followed by
        // additions.
        Rows.Clear();
        foreach (var row in ordered) Rows.Add(row);
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmptyState));
    }

    public void OpenFolder(GameRowViewModel row)
    {
        // Nothing happens for a row that cannot open its folder; a shell failure becomes an Error
        // message.
        if (!row.CanOpenFolder) return;
        try { _shell.OpenInExplorer(row.Folder); }
        catch (Exception) { Error = "L'Explorateur n'a pas pu s'ouvrir sur ce dossier. Il a peut-être été déplacé : actualise la liste."; }
    }

    /// <summary>Lance la désinstallation officielle ; Lanvaria ne supprime jamais le dossier lui-même.</summary>
    public async Task UninstallAsync(GameRowViewModel row)
    {
        // One operation at a time: IsBusy also covers a load in progress.
        if (IsBusy) return;
        IsUninstalling = true;
        RefreshCommands();

        var game = row.Game;
        try
        {
            IReadOnlyList<string> deps;
            string? depNote = null;
            try
            {
                // Relue ici même : la vue peut avoir été affichée avant une actualisation.
                deps = await Task.Run<IReadOnlyList<string>>(() =>
                {
                    var graph = _dependencies(false);
                    var messages = graph.DependentsOf(game).Select(d => d.Message).ToList();
                    if (graph.Notes.Count > 0) depNote = string.Join("\n", graph.Notes);
                    return messages;
                });
            }
            catch (Exception)
            {
                // Falls back to the dependents found by Prepare and warns that they were not
                // checked again.
                deps = row.Dependencies;
                depNote = "Les dépendances n'ont pas pu être vérifiées à nouveau : vérifie qu'aucun mod ou outil n'utilise ce jeu.";
            }

            string method;
            // If Describe fails, the dialog gets a generic description of the Settings route.
            try { method = await Task.Run(() => _launcher.Describe(game.Uninstall, game.Launcher)); }
            catch (Exception) { method = "Windows va ouvrir Applications installées : cherche le jeu dans la liste."; }

            var dialog = new GameUninstallConfirmViewModel(game.Name, row.LauncherText, row.SizeText, row.Folder, method, deps, depNote);
            // Both the dialog's return value and its IsConfirmed flag must be true before anything
            // is launched.
            if (!await _dialogs.ConfirmAsync(dialog) || !dialog.IsConfirmed) return;

            GameUninstallOutcome outcome;
            // A launch that throws is journaled with the action guessed from the uninstall kind,
            // then reported through Error.
            try { outcome = await Task.Run(() => _launcher.Launch(game.Uninstall)); }
            catch (Exception) { await RecordAsync(game, "échec du lancement", AttemptedAction(game.Uninstall), false, "Erreur inattendue au lancement."); Error = "La désinstallation n'a pas pu être lancée. Désinstalle le jeu depuis son launcher ou depuis Paramètres → Applications."; return; }
            // A Uri route that points at the Settings apps page counts as a fallback, even with no
            // reason given.
            var settingsFallback = outcome.Route == GameUninstallRoute.Uri && IsSettingsUri(outcome.Target);

            if (outcome.Started)
            {
                // Le lancement est constaté, mais ce qui se passe ensuite dans le launcher
                // est invérifiable : on ne l'invente pas.
                var entryGame = game;
                var outcomeText = settingsFallback || outcome.FallbackReason is not null
                    ? "Applications installées ouvertes"
                    : (outcome.Target + " ouvert");
                // Route to journal action: Uri to the launcher gives "launcher-opened", Uri to
                // Settings or any other route gives "settings-opened", and Executable gives
                // "uninstaller-opened".
                var action = outcome.Route switch
                {
                    GameUninstallRoute.Uri => settingsFallback ? "settings-opened" : "launcher-opened",
                    GameUninstallRoute.Executable => "uninstaller-opened",
                    _ => "settings-opened"
                };
                await RecordAsync(entryGame, outcomeText, action, true, outcome.FallbackReason);
            }
            else await RecordAsync(game, "échec", "settings-opened", false, outcome.Error);
            // A failed start is journaled just above before Error is set here.
            if (!outcome.Started)
            {
                Error = outcome.Error ?? "La désinstallation n'a pas pu être lancée.";
                return;
            }

            row.StatusText = LaunchedStatus;
            // Remembered by id, so that the next Apply restores the status on the new row.
            _statuses[game.Id] = LaunchedStatus;
            // The fallback reason goes to the info bar together with the name to look for in
            // Settings.
            if (outcome.FallbackReason is { } reason)
                InfoMessage = reason + " Windows ouvre Applications installées à la place : cherche « " + game.Name + " » dans la liste.";
        }
        catch (Exception)
        {
            // Reached by failures outside the inner catches, such as the confirmation dialog
            // throwing.
            Error = "La désinstallation n'a pas pu être préparée. Réessaie ; si ça se reproduit, désinstalle le jeu depuis son launcher.";
        }
        finally
        {
            // Also runs after a cancelled dialog, which makes the commands usable again.
            IsUninstalling = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Vrai si la cible est la page Applications installées des Paramètres : la journaliser
    /// comme « launcher ouvert » dirait ce dont on ne sait rien.
    /// </summary>
    private static bool IsSettingsUri(string? target) =>
        string.Equals(target?.Trim(), "ms-settings:appsfeatures", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null action and unknown kinds fall to "settings-opened"; "uri" splits on whether the
    /// target is the Settings page.
    /// </summary>
    private static string AttemptedAction(UninstallAction action) => action?.Kind switch
    {
        "uri" when IsSettingsUri(action.Target) => "settings-opened",
        "uri" => "launcher-opened",
        "command" => "uninstaller-opened",
        _ => "settings-opened"
    };

    /// <summary>Un journal qui échoue n'interrompt pas la désinstallation.</summary>
    private async Task RecordAsync(InstalledGame game, string outcome, string action, bool success, string? reason)
    {
        // A null install path is journaled as empty, and a negative size as 0.
        var entry = new GameActionEntry(
            $"Désinstallation de {game.Name} ({GameRowViewModel.LauncherLabel(game.Launcher)}) : {outcome}",
            game.InstallPath ?? "",
            Math.Max(0L, game.SizeBytes),
            action,
            success,
            reason);
        // Journal failures are swallowed so that the uninstall flow goes on.
        try { await Task.Run(() => _journal.Record(entry)); }
        catch (Exception) { }
    }

    private void RefreshCommands()
    {
        RefreshCommand.NotifyCanExecuteChanged();
        // Rows hold their own commands, so each one re-evaluates them when IsBusy changes.
        foreach (var row in _all) row.RefreshCommands();
    }
}
