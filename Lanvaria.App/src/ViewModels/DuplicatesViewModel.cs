/*
 * Finds files the user can send to the recycle bin, across three tabs: byte-identical duplicates
 * among the big files of the last disk scan, archives that have an extracted folder beside them,
 * and old installers in Downloads. Every tab follows the same path. A search fills a row list and
 * hands its findings to the CleaningSession, which returns a token. The user ticks rows into a
 * per-tab path set. SimulateAsync asks the session for a preview dialog built from that token and
 * the ticked paths, and ApplyOutcome then drops the rows the outcome reports as sent. A change in
 * the scan source wipes all three tabs, so rows and tokens built on old results can never drive a
 * deletion.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Files;
using Lanvaria.Core.Scan;
using Wpf.Ui.Controls;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Les trois onglets qui proposent de vider : exemplaires identiques, archives déjà extraites,
/// installeurs anciens. Chacun a sa lecture du disque et sa propre sélection.
/// </summary>
public enum FileTab { Duplicates, Archives, Installers }

/// <summary>
/// Doublons, archives déjà extraites et installeurs anciens.
/// </summary>
/// <remarks>
/// La recherche de doublons travaille sur le résultat de la dernière analyse : les doublons se
/// trouvent par un condensat octet par octet sur un disque entier, inenvisageable en direct.
/// Les deux autres onglets se calculent tout seuls à l'ouverture de leur onglet. Les trois
/// finissent dans <c>CleaningSession</c>, la seule voie vers la corbeille.
/// </remarks>
public sealed partial class DuplicatesViewModel : ScanAwareViewModel
{
    /// <summary>
    /// Shown as an inline note when the select-all command fires; that command ticks nothing.
    /// </summary>
    public const string SelectAllNote = "Ctrl+A ne coche rien sur cette page : choisis toi-même chaque fichier. Au moins un exemplaire de chaque groupe reste toujours.";

    /// <summary>
    /// Failures uses this text, instead of the entry's own error, for the three recycle-bin failure
    /// kinds; those rows are also flagged as recycle-only.
    /// </summary>
    public const string RecycleOnlyReason = "Pas de place dans la corbeille, ou pas de corbeille sur ce disque : laissé en place. Supprime-le toi-même depuis l'Explorateur si tu le souhaites.";

    public const string ScanNote = "Fichiers de 1 Mo et plus de la dernière analyse des disques.";

    private readonly CleaningSession _cleaning;
    private readonly IConfirmDialogService _dialogs;
    private readonly IShellActions _shell;
    private readonly IGameLibraryService _games;
    private readonly IFileScanSource _source;
    /// <summary>
    /// Clock for installer age: the injected one when given, otherwise DateTime.UtcNow.
    /// </summary>
    private readonly Func<DateTime> _now;

    /// <summary>
    /// Tokens the session returns when each search completes. SimulateAsync needs its tab's token
    /// to open a preview. ClearDuplicates and OnSourceChanged drop them, so a cleared search can no
    /// longer be cleaned.
    /// </summary>
    private DuplicateSearchToken? _dupToken;
    private ArchiveSearchToken? _archiveToken;
    private InstallerSearchToken? _installerToken;
    /// <summary>
    /// EnsureTabComputedAsync only computes a tab whose flag is false. A successful computation
    /// sets it, and Refresh or a source change clears it to force a new run.
    /// </summary>
    private bool _archivesComputed;
    private bool _installersComputed;
    /// <summary>
    /// The scan result list the tabs were built from. OnSourceChanged compares it by reference with
    /// the source's current list to detect a new result.
    /// </summary>
    private IReadOnlyList<ScanResult> _shownResults;

    // Une seule opération de lecture ou d'enlèvement à la fois. Le bouton devient « Annuler »
    // pendant qu'elle tourne.
    private CancellationTokenSource? _cts;

    /// <summary>Quand le calcul de l'onglet affiché (archives ou installeurs) est terminé.</summary>
    public Task TabComputation { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// Bound tab index. Changing it re-raises every tab-dependent property listed here and starts
    /// the shown tab's computation.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Tab), nameof(PrimaryText), nameof(PrimaryToolTip), nameof(SummaryText),
        nameof(HasRows), nameof(ShowEmptyState), nameof(EmptyTitle), nameof(EmptyHint),
        nameof(IsDuplicatesTab), nameof(IsArchivesTab), nameof(IsInstallersTab), nameof(ShowRescan))]
    private int _selectedTabIndex;

    /// <summary>
    /// True while a duplicate, archive or installer search runs. It turns the primary button into
    /// Cancel and hides the empty state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(PrimaryText), nameof(PrimaryToolTip), nameof(ShowEmptyState), nameof(EmptyTitle), nameof(EmptyHint))]
    private bool _isSearching;

    /// <summary>
    /// True only while SimulateAsync compares duplicates byte by byte, before the preview dialog
    /// opens.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy), nameof(PrimaryText), nameof(PrimaryToolTip))]
    private bool _isVerifying;

    [ObservableProperty]
    private string _progressText = "";

    /// <summary>
    /// Percentage from 0 to 100: progress reports arrive as a 0–1 fraction and are multiplied by
    /// 100.
    /// </summary>
    [ObservableProperty] private double _progressValue;

    /// <summary>
    /// Minimum file size for the duplicate search; the constructor starts it at the 10 MB option.
    /// </summary>
    [ObservableProperty] private MinSizeOption _selectedMinSize;
    /// <summary>
    /// When false, the duplicate search excludes the install folders from the game library.
    /// </summary>
    [ObservableProperty] private bool _includeGameFolders;
    [ObservableProperty] private string? _statsText;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInlineNote))]
    private string? _inlineNote;

    /// <summary>
    /// A non-null value opens the error bar through IsErrorOpen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsErrorOpen))]
    private string? _error;

    /// <summary>
    /// Result of the last clean. The outcome bar shows it only while the tab stored in _outcomeTab
    /// is the one shown.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsOutcomeOpen), nameof(OutcomeTitle), nameof(OutcomeMessage),
        nameof(OutcomeLines), nameof(HasOutcomeLines), nameof(OutcomeSeverityValue), nameof(OffersOpenBin),
        nameof(Failures), nameof(HasFailures))]
    private CleanOutcome? _outcome;

    /// <summary>
    /// Tab the current Outcome belongs to, so switching tabs hides the bar without clearing the
    /// result.
    /// </summary>
    private FileTab _outcomeTab;

    /// <summary>
    /// Row lists per tab. ArchiveRows and InstallerRows mirror the last two for binding, and the
    /// duplicate groups reach the view flattened into DuplicateItems.
    /// </summary>
    private List<DuplicateGroupViewModel> _groups = new();
    private List<ArchiveRowViewModel> _archives = new();
    private List<InstallerRowViewModel> _installers = new();

    public IReadOnlyList<DuplicateGroupViewModel> Groups => _groups;

    public ObservableCollection<ArchiveRowViewModel> ArchiveRows { get; } = [];

    public ObservableCollection<InstallerRowViewModel> InstallerRows { get; } = [];

    /// <summary>Les parties déjà parties à la corbeille d'une archive dont le jeu a été entamé.</summary>
    public IReadOnlyList<string> PartialSetLines { get; private set; } = Array.Empty<string>();

    public const string CancelledSearchNote = "Recherche annulée : les anciens résultats ne valent plus. Relance la recherche.";
    public const string ScanChangedNote = "La dernière analyse a changé : relance la recherche.";
    /// <summary>
    /// Scanning state seen at the previous OnSourceChanged call. Comparing it with the current
    /// state detects a scan starting or ending as a single edge.
    /// </summary>
    private bool _scanWasRunning;

    /// <param name="nowUtc">L'heure, injectable : l'ancienneté des installeurs en dépend.</param>
    public DuplicatesViewModel(ScanSession session, CleaningSession cleaning, IConfirmDialogService dialogs,
        IShellActions shell, IUiDispatcher ui, IGameLibraryService games, IFileScanSource source,
        Func<DateTime>? nowUtc = null) : base(session, ui)
    {
        _cleaning = cleaning;
        _dialogs = dialogs;
        _shell = shell;
        _games = games;
        _source = source;
        // Falls back to the real UTC clock when no clock is injected.
        _now = nowUtc ?? (() => DateTime.UtcNow);

        // Thresholds are binary megabytes: 1L << 20 is 1,048,576 bytes, so the 10 MB option is
        // 10,485,760 bytes.
        MinSizeOptions =
        [
            new MinSizeOption(1L << 20, "1 Mo"),
            new MinSizeOption(10L << 20, "10 Mo"),
            new MinSizeOption(100L << 20, "100 Mo"),
        ];
        // Assigned to the backing field, so construction raises no change notification for
        // SelectedMinSize or MinSizeNote.
        _selectedMinSize = MinSizeOptions[1];
        // Starting from the source's current list means a later Changed event that carries the
        // same list is not mistaken for a new result.
        _shownResults = _source.Results;

        // Handling is posted to the UI dispatcher, so list and property changes happen there
        // whatever thread raises the event.
        _source.Changed += (_, _) => Ui.Post(OnSourceChanged);

        // A cleaning state change only refreshes the busy flags, the progress bindings and the
        // command states.
        _cleaning.StateChanged += (_, _) => Ui.Post(SyncCleaning);
    }

    /// <summary>
    /// The session must be initialized first, because EnsureTabComputedAsync returns without work
    /// until it is. The order of these two awaits matters.
    /// </summary>
    public async Task InitializeAsync()
    {
        await _cleaning.InitializeAsync();
        await EnsureTabComputedAsync();
    }

    /// <summary>
    /// IsOutcomeOpen depends on Tab, so it is re-raised here. The computation task is stored so
    /// callers can await the newly shown tab.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int value)
    {
        InlineNote = null;
        OnPropertyChanged(nameof(IsOutcomeOpen));
        TabComputation = EnsureTabComputedAsync();
        RefreshCommands();
    }

    partial void OnIsSearchingChanged(bool value) => OnPropertyChanged(nameof(ShowProgress));

    partial void OnIsVerifyingChanged(bool value) => OnPropertyChanged(nameof(ShowProgress));

    partial void OnSelectedMinSizeChanged(MinSizeOption value) => OnPropertyChanged(nameof(MinSizeNote));

    /// <summary>
    /// Clamp keeps odd indices in range: -1, meaning no selection, gives Duplicates, and anything
    /// above 2 gives Installers.
    /// </summary>
    public FileTab Tab => (FileTab)Math.Clamp(SelectedTabIndex, 0, 2);
    public bool IsDuplicatesTab => Tab == FileTab.Duplicates;
    public bool IsArchivesTab => Tab == FileTab.Archives;
    public bool IsInstallersTab => Tab == FileTab.Installers;

    public bool HasScan => _source.Results.Count > 0;
    /// <summary>Les installeurs lisent Téléchargements, pas l'analyse des disques.</summary>
    private bool NeedsScan => Tab != FileTab.Installers;

    public bool ShowProgress => IsSearching || IsVerifying;

    /// <summary>Vrai pendant qu'un nettoyage tourne.</summary>
    public bool IsCleaning => _cleaning.IsCleaning;
    /// <summary>
    /// Covers this page's own runs and the session's clean. The primary and rescan commands and
    /// tick changes all respect it.
    /// </summary>
    public bool IsBusy => IsSearching || IsVerifying || IsCleaning;
    public string CleanStageText => _cleaning.CleanStage ?? "Envoi à la corbeille…";
    /// <summary>
    /// CleanProgress is a fraction; 0.42 becomes 42 on the bar.
    /// </summary>
    public double CleanProgressValue => 100 * _cleaning.CleanProgress;

    /// <summary>
    /// Set after a search completes, even one that finds zero groups. The empty state can then say
    /// no duplicate was found instead of no search yet.
    /// </summary>
    public bool HasDuplicateResults { get; private set; }

    public bool HasRows => Tab switch
    {
        FileTab.Duplicates => _groups.Count > 0,
        FileTab.Archives => _archives.Count > 0,
        _ => _installers.Count > 0,
    };
    /// <summary>
    /// Hidden during a search so the progress view replaces it.
    /// </summary>
    public bool ShowEmptyState => !HasRows && !IsSearching;

    /// <summary>
    /// The checks are ordered. A running scan wins, then a missing scan, then a blank title while
    /// searching, then the per-tab text. The installer tab skips the scan checks because NeedsScan
    /// is false there.
    /// </summary>
    public string EmptyTitle
    {
        get
        {
            if (NeedsScan && _source.IsScanning) return "Analyse en cours…";
            if (NeedsScan && !HasScan) return "Aucune analyse pour l'instant";
            if (IsSearching) return "";

            return Tab switch
            {
                FileTab.Duplicates => HasDuplicateResults ? "Aucun doublon trouvé." : "Aucune recherche pour l'instant",
                FileTab.Archives => _archivesComputed ? "Aucune archive déjà extraite trouvée." : "Recherche des archives…",
                _ => _installersComputed ? "Aucun vieil installeur dans Téléchargements." : "Recherche des installeurs…",
            };
        }
    }

    /// <summary>
    /// The same priority as EmptyTitle. Tabs still being computed get an empty hint.
    /// </summary>
    public string EmptyHint
    {
        get
        {
            if (NeedsScan && _source.IsScanning)
                return "Les résultats s'afficheront ici à la fin de l'analyse.";

            if (NeedsScan && !HasScan)
                return "Lance une analyse avec le bouton Analyser (F5) : cet onglet s'appuie sur l'analyse des disques.";

            return Tab switch
            {
                FileTab.Duplicates => !HasDuplicateResults
                    ? "Lance « Rechercher les doublons ». Fichiers de 1 Mo et plus de la dernière analyse des disques. La recherche ne supprime rien."
                    : "Aucun fichier en double parmi les fichiers examinés." + (StatsText is { Length: > 0 } s ? " " + s : ""),
                FileTab.Archives => _archivesComputed
                    ? "Aucune archive n'a de dossier extrait du même nom à côté d'elle, dans tes dossiers."
                    : "",
                _ => _installersComputed ? InstallersHeader : "",
            };
        }
    }

    public IReadOnlyList<MinSizeOption> MinSizeOptions { get; }

    public bool HasInlineNote => InlineNote is not null;

    /// <summary>
    /// Uses the session's day count once the installer search has read it; until then the header
    /// carries no number.
    /// </summary>
    public string InstallersHeader => InstallerDays is { } min
        ? "Fichiers .exe et .msi de ton dossier Téléchargements, plus vieux que " + Fr.Count(min) + " jours. Certains peuvent être des logiciels portables : vérifie avant de supprimer."
        : "Fichiers .exe et .msi anciens de ton dossier Téléchargements. Certains peuvent être des logiciels portables : vérifie avant de supprimer.";

    public int? InstallerDays => _cleaning.InstallerSearchDays;

    public string MinSizeNote => "Seuls les fichiers de 1 Mo et plus sont connus de l'analyse ; taille minimale choisie : " + SelectedMinSize.Label + ".";

    private bool ScanMissing => NeedsScan && !HasScan;

    /// <summary>
    /// One button serves four actions in priority order: cancel a run, start a scan, search for
    /// duplicates, open the deletion preview. PrimaryAsync follows the same order, so text and
    /// action always agree.
    /// </summary>
    public string PrimaryText
    {
        get
        {
            if (IsSearching || IsVerifying) return "Annuler";
            if (ScanMissing) return ScanButtonText;
            return Tab == FileTab.Duplicates && !HasDuplicateResults ? "Rechercher les doublons" : "Supprimer…";
        }
    }

    public string PrimaryToolTip
    {
        get
        {
            if (IsSearching || IsVerifying) return "Arrêter (Échap) : rien n'est supprimé";
            if (ScanMissing) return "Analyser les disques (F5)";
            return Tab == FileTab.Duplicates && !HasDuplicateResults
                ? "Chercher les fichiers en double (F5) : rien n'est supprimé"
                : "Montre exactement ce qui sera envoyé à la corbeille, avant toute suppression";
        }
    }

    public bool ShowRescan => Tab == FileTab.Duplicates && HasDuplicateResults;
    public bool IsPreviewOpen { get; private set; }

    /// <summary>
    /// Counts only rows that are ticked and still selectable on the shown tab.
    /// </summary>
    public int SelectedCount => SelectedRows(Tab).Count();

    /// <summary>
    /// Cancel stays available during any search or verification. Otherwise the button is blocked
    /// while a preview is open or a clean runs. Searching and previewing also wait for the disk
    /// scan to finish.
    /// </summary>
    private bool CanPrimary()
    {
        if (IsSearching || IsVerifying) return true;
        if (IsPreviewOpen || IsCleaning) return false;
        if (ScanMissing) return !IsFinishing;
        if (Tab == FileTab.Duplicates && !HasDuplicateResults) return !_source.IsScanning;
        return SelectedCount > 0 && !_source.IsScanning;
    }

    /// <summary>
    /// Concurrent executions let a second click reach the Cancel branch while the first call is
    /// still awaiting its search.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrimary), AllowConcurrentExecutions = true)]
    private async Task PrimaryAsync()
    {
        if (IsSearching || IsVerifying) Cancel();
        else if (ScanMissing) ScanToggleCommand.Execute(null);
        else if (Tab == FileTab.Duplicates && !HasDuplicateResults) await SearchDuplicatesAsync();
        else await SimulateAsync();
    }

    /// <summary>
    /// Rescan needs an existing scan that is not running, and no run or preview in progress.
    /// </summary>
    private bool CanRescan() => !IsBusy && !IsPreviewOpen && HasScan && !_source.IsScanning;

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync() => SearchDuplicatesAsync();

    /// <summary>
    /// Does nothing while busy or while a preview is open.
    /// </summary>
    public void Refresh()
    {
        if (IsBusy || IsPreviewOpen) return;

        // Sans analyse, F5 lance l'analyse : celle-ci relit les onglets une fois finie.
        if (ScanMissing)
        {
            ScanToggleCommand.Execute(null);
            return;
        }

        // The duplicate search sets its own busy flags and notes, so its task is not stored in
        // TabComputation.
        if (Tab == FileTab.Duplicates) { SearchDuplicatesAsync(); return; }

        // Clearing the flag is what makes EnsureTabComputedAsync compute again.
        if (Tab == FileTab.Archives) _archivesComputed = false;
        else _installersComputed = false;

        TabComputation = EnsureTabComputedAsync();
    }

    /// <summary>
    /// The source is disposed when a run ends, so a late Cancel can meet a disposed source. The
    /// exception is swallowed and Cancel then has no effect.
    /// </summary>
    public void Cancel()
    {
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    [RelayCommand]
    private void SelectAll() => InlineNote = SelectAllNote;

    /// <summary>
    /// One line per tab: row or group count, total size (wasted bytes for duplicates), and the
    /// ticked file count and size. It is rebuilt on every read.
    /// </summary>
    public string SummaryText
    {
        get
        {
            var selected = SelectedRows(Tab).ToList();
            var picked = "sélection : " + Fr.Files(selected.Count) + ", " + ByteFormat.Format(Saturating.Sum(selected.Select(static r => r.Size)));
            return Tab switch
            {
                FileTab.Duplicates => $"{Fr.Count(_groups.Count)} {(_groups.Count > 1 ? "groupes" : "groupe")} · {ByteFormat.Format(Saturating.Sum(_groups.Select(static g => g.Wasted)))} en double · " + picked,
                FileTab.Archives => $"{Fr.Count(_archives.Count)} {(_archives.Count > 1 ? "archives" : "archive")} · {ByteFormat.Format(Saturating.Sum(_archives.Select(static r => r.Size)))} · " + picked,
                _ => $"{Fr.Files(_installers.Count)} · {ByteFormat.Format(Saturating.Sum(_installers.Select(static r => r.Size)))} · " + picked,
            };
        }
    }

    /// <summary>
    /// Anything that is neither a duplicate copy nor an archive row counts as an installer.
    /// </summary>
    private static FileTab TabOf(FileRowViewModel row) => row switch
    {
        DuplicateCopyViewModel => FileTab.Duplicates,
        ArchiveRowViewModel => FileTab.Archives,
        _ => FileTab.Installers,
    };

    /// <summary>
    /// Duplicate copies are flattened across all groups.
    /// </summary>
    private IEnumerable<FileRowViewModel> RowsOf(FileTab tab) => tab switch
    {
        FileTab.Duplicates => _groups.SelectMany(static g => g.Copies),
        FileTab.Archives => _archives,
        _ => _installers,
    };

    /// <summary>
    /// Ticks are kept by path, per tab. The case-insensitive comparison makes paths that differ
    /// only in letter case one entry.
    /// </summary>
    private readonly Dictionary<FileTab, HashSet<string>> _ticked = new()
    {
        [FileTab.Duplicates] = new(StringComparer.OrdinalIgnoreCase),
        [FileTab.Archives] = new(StringComparer.OrdinalIgnoreCase),
        [FileTab.Installers] = new(StringComparer.OrdinalIgnoreCase),
    };

    private IEnumerable<FileRowViewModel> SelectedRows(FileTab tab) => RowsOf(tab).Where(IsTicked);

    /// <summary>
    /// Requires CanSelect as well, so a path still in the set for a row that can no longer be
    /// selected does not count.
    /// </summary>
    public bool IsTicked(FileRowViewModel row) => row.CanSelect && _ticked[TabOf(row)].Contains(row.Path);

    /// <summary>
    /// A rejected change posts RefreshSelection, so the checkbox returns to the stored state after
    /// the binding's own update.
    /// </summary>
    public void SetTicked(FileRowViewModel row, bool ticked)
    {
        var set = _ticked[TabOf(row)];

        // Pendant la vérification ou la suppression rien ne bouge : décocher annulerait le
        // résultat de l'arrière-plan. Ni une ligne déjà envoyée ne se recoche.
        if (IsPreviewOpen || IsBusy || (ticked && !row.CanSelect))
        {
            Ui.Post(row.RefreshSelection);
            return;
        }

        // Ticking a copy is refused if it would tick every copy in the group. With three copies
        // and two others ticked, 2 + 1 >= 3 refuses; with one other ticked, 1 + 1 = 2 < 3 accepts.
        if (row is DuplicateCopyViewModel copy)
        {
            var group = copy.Group;

            if (ticked && !set.Contains(copy.Path)
                && group.Copies.Count(c => !ReferenceEquals(c, copy) && set.Contains(c.Path)) + 1 >= group.Count)
            {
                group.Message = "Garde au moins un exemplaire : Lanvaria n'en supprime jamais tous les exemplaires.";
                Ui.Post(row.RefreshSelection);
                return;
            }

            // Any accepted change, including an untick, clears the group's warning.
            group.Message = null;
        }

        // Add and Remove return false when nothing changed, such as re-ticking a ticked path, so
        // no notification is raised.
        if (!(ticked ? set.Add(row.Path) : set.Remove(row.Path)))
            return;

        row.RefreshSelection();
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SelectedCount));
        PrimaryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// For each group, size times the smaller of the unprotected copies and Count - 1, so one copy
    /// is always counted as kept. With four 50 MB copies and one protected, min(3, 3) = 3 gives 150
    /// MB; with two protected, min(2, 3) = 2 gives 100 MB. Archives and installers add their
    /// unprotected sizes.
    /// </summary>
    public long Recoverable()
    {
        var fromDuplicates = Saturating.Sum(_groups.Select(static g =>
            g.Size * Math.Min(g.Copies.Count(static c => !c.IsProtected), Math.Max(0, g.Count - 1))));

        return Saturating.Sum(new[]
        {
            fromDuplicates,
            Saturating.Sum(_archives.Where(static r => !r.IsProtected).Select(static r => r.Size)),
            Saturating.Sum(_installers.Where(static r => !r.IsProtected).Select(static r => r.Size)),
        });
    }

    /// <summary>Vrai si au moins un onglet a déjà donné un résultat dans cette session.</summary>
    public bool HasMeasured => HasDuplicateResults || _archivesComputed || _installersComputed;

    /// <summary>
    /// Raised whenever a row list is replaced, pruned or cleared.
    /// </summary>
    public event EventHandler? RecoverableChanged;

    /// <summary>
    /// Returns at once if any run or preview is active, no scan exists, or a scan is running.
    /// Storing the source in _cts lets Cancel reach this search.
    /// </summary>
    public async Task SearchDuplicatesAsync()
    {
        if (IsBusy || IsPreviewOpen || !HasScan || _source.IsScanning) return;

        var cts = new CancellationTokenSource();
        _cts = cts;

        IsSearching = true;
        // Paired with EndDuplicateSearch in the finally block, so the session's search state ends
        // even on failure or cancellation.
        _cleaning.BeginDuplicateSearch();
        Error = InlineNote = null;
        ProgressText = "Recherche des doublons…";
        ProgressValue = 0;
        RefreshCommands();

        try
        {
            var results = _source.Results;
            var minSize = SelectedMinSize.Bytes;

            // Including game folders means passing no excluded roots at all.
            var roots = IncludeGameFolders
                ? Array.Empty<string>()
                : await GameRootsAsync(cts.Token);

            var progress = new Progress<double>(v =>
                Ui.Post(() =>
                {
                    // Reports that arrive after the search ended are dropped, so they cannot
                    // overwrite the next state.
                    if (IsSearching)
                    {
                        ProgressValue = 100 * v;
                        ProgressText = "Recherche des doublons… " + Math.Round(100 * v).ToString(Fr.Culture) + " %";
                    }
                }));

            // Par fichier, pas par dossier : DuplicateFinder a besoin de la liste plate.
            var big = await Task.Run(() => results.SelectMany(static r => r.EnumerateBigFiles()).ToList(), cts.Token);

            var found = await new DuplicateFinder().FindDetailedAsync(
                big,
                new DuplicateOptions(minSize, ExcludedRoots: roots),
                progress,
                cts.Token);

            var records = await Task.Run(() => DuplicateDeletionCheck.Record(found.Groups, cts.Token), cts.Token);

            var views = await Task.Run(() => BuildGroups(records), cts.Token);

            // The session keeps the records. Its token ties every later preview to exactly this
            // search.
            _dupToken = _cleaning.CompleteDuplicateSearch(records);
            _groups = views;

            // A new search drops the old ticks, because they referred to the previous groups.
            _ticked[FileTab.Duplicates].Clear();
            HasDuplicateResults = true;
            StatsText = Stats(found.Stats);
            RebuildDuplicateItems();
            RecoverableChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
            // A cancelled search clears every result, so partial or stale groups are never left to
            // clean.
            ClearDuplicates();
            InlineNote = CancelledSearchNote;
        }
        catch (Exception)
        {
            // Groups are replaced only once every step succeeds, so a failure before that point
            // leaves the earlier results shown.
            Error = "La recherche des doublons s'est arrêtée à cause d'une erreur inattendue. Relance la recherche.";
        }
        finally
        {
            // Clearing _cts before disposing means a later Cancel finds no source to call.
            _cts = null;
            cts.Dispose();
            _cleaning.EndDuplicateSearch();
            IsSearching = false;
            NotifyLists();
        }
    }

    /// <summary>
    /// « Tout analyser » remplit les doublons de tous les disques avec la <b>même</b> recherche
    /// que le bouton de la page : taille minimale actuelle, jeux ignorés (la liste est relue).
    /// L'analyse des disques, elle, n'est jamais relancée d'ici.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeDuplicatesForAllAsync(CancellationToken ct)
    {
        if (IsCleaning)
            return PageAnalysisOutcome.Unavailable;

        try
        {
            // WaitAsync throws OperationCanceledException when the token is cancelled, which ends
            // in Cancelled.
            await GlobalAnalysis.WhenAsync(this, () => !IsSearching && !IsVerifying).WaitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return PageAnalysisOutcome.Cancelled;
        }

        if (!HasScan || _source.IsScanning || IsPreviewOpen || IsCleaning)
            return PageAnalysisOutcome.Unavailable;

        if (ct.IsCancellationRequested)
            return PageAnalysisOutcome.Cancelled;

        var search = SearchDuplicatesAsync();
        // The registration is disposed after the search, so a later cancellation of ct does not
        // touch another run.
        using (ct.Register(Cancel))
            await search;

        if (ct.IsCancellationRequested)
            return PageAnalysisOutcome.Cancelled;

        if (Error is not null)
            return PageAnalysisOutcome.Failed;

        return HasDuplicateResults ? PageAnalysisOutcome.Done : PageAnalysisOutcome.Cancelled;
    }

    /// <summary>
    /// Installeurs et archives déjà extraites de tous les disques : les mêmes calculs que les
    /// onglets. Un onglet déjà calculé ne l'est pas de nouveau ; rien ne se fait pendant qu'un
    /// nettoyage tourne.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeFileTabsForAllAsync()
    {
        // Installers go first because they need no disk scan. The second wait covers any search
        // that started during the installer computation. A tab whose computation failed keeps its
        // flag false, which gives Failed.
        await _cleaning.InitializeAsync();
        await GlobalAnalysis.WhenAsync(this, () => !IsSearching && !IsVerifying);

        if (IsCleaning)
            return PageAnalysisOutcome.Unavailable;

        if (!_installersComputed)
            await ComputeInstallersAsync();

        // Les archives lisent les fichiers de l'analyse : sans elle il n'y a rien à lire.
        if (!HasScan || _source.IsScanning)
            return PageAnalysisOutcome.Unavailable;

        await GlobalAnalysis.WhenAsync(this, () => !IsSearching && !IsVerifying);

        if (IsCleaning)
            return PageAnalysisOutcome.Unavailable;

        if (!_archivesComputed)
            await ComputeArchivesAsync();

        return _archivesComputed && _installersComputed ? PageAnalysisOutcome.Done : PageAnalysisOutcome.Failed;
    }

    /// <summary>
    /// Runs on the thread pool. Every record of a group has the same size, so the first record's
    /// size serves for the group. Groups are sorted by wasted bytes, largest first, then by the
    /// first copy's path.
    /// </summary>
    private List<DuplicateGroupViewModel> BuildGroups(IReadOnlyList<IReadOnlyList<DuplicateRecord>> records)
    {
        var groups = new List<DuplicateGroupViewModel>(records.Count);

        foreach (var record in records)
        {
            var group = new DuplicateGroupViewModel(record[0].Size, RebuildDuplicateItems);

            foreach (var r in record)
            {
                DateTime written;
                // DateTime.FromFileTimeUtc throws for negative or out-of-range values. Such a file
                // gets the default date instead of failing the whole search.
                try { written = DateTime.FromFileTimeUtc(r.LastWrite); }
                catch (Exception) { written = default; }

                // Each copy carries the session's protection reason for its path; Recoverable
                // skips protected copies.
                group.Copies.Add(new DuplicateCopyViewModel(this, group, r.Path, r.Size, written, _cleaning.ProtectionReason(r.Path)));
            }

            groups.Add(group);
        }

        return groups.OrderByDescending(static g => g.Wasted).ThenBy(static g => g.Copies[0].Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Builds the skipped-files note. For example, Unreadable 2, Offline 0 and Skipped 1 give 3
    /// files in the plural form, with two reasons joined by a comma. Zero ignored files returns
    /// null, so no stats line is shown.
    /// </summary>
    internal static string? Stats(DuplicateScanStats s)
    {
        var parts = new List<string>();
        if (s.Unreadable > 0) parts.Add("illisibles");
        if (s.Offline > 0) parts.Add("en ligne uniquement ou liens");
        if (s.Skipped > 0) parts.Add("modifiés depuis l'analyse ou fichiers système");

        var ignored = s.Unreadable + s.Offline + s.Skipped;
        return ignored == 0 ? null : $"{Fr.Files(ignored)} {(ignored > 1 ? "ignorés" : "ignoré")} : {string.Join(", ", parts)}.";
    }

    /// <summary>
    /// Builds a flat list: each group header, followed by its copies only when the group is
    /// expanded. The bound collection is emptied and refilled as two range operations.
    /// </summary>
    private void RebuildDuplicateItems()
    {
        var items = new List<object>(Groups.Count * 3);

        foreach (var group in Groups)
        {
            items.Add(group);

            if (group.IsExpanded)
                items.AddRange(group.Copies);
        }

        DuplicateItems.RemoveRange(0, DuplicateItems.Count);
        DuplicateItems.InsertRange(0, items);
    }

    public RangeObservableCollection<object> DuplicateItems { get; } = [];

    /// <summary>
    /// Collects each game's install path and its additional paths, drops blank ones and removes
    /// case-insensitive duplicates.
    /// </summary>
    private async Task<IReadOnlyList<string>> GameRootsAsync(CancellationToken ct)
    {
        try
        {
            var data = await _games.GetAsync(refresh: false, ct);

            return data.Games
                .SelectMany(static g => (new[] { g.InstallPath }).Concat(g.AdditionalInstallPaths ?? Array.Empty<string>()))
                .Where(static p => !string.IsNullOrWhiteSpace(p))
                .Select(static p => p)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so the duplicate search ends as cancelled.
            throw;
        }
        catch (Exception)
        {
            // Any other failure gives an empty list and a note, so the search goes on without
            // excluding game folders.
            InlineNote = "La liste des jeux n'a pas pu être lue : leurs dossiers ne sont pas écartés.";
            return Array.Empty<string>();
        }
    }

    // ------------------------------------------------------------------
    // Onglets archives et installeurs : calculés tout seuls à l'ouverture de leur onglet.
    // ------------------------------------------------------------------

    private async Task EnsureTabComputedAsync()
    {
        // Does nothing on the duplicate tab; duplicates are only searched on request.
        if (!_cleaning.IsInitialized)
            return;

        // Archives also need a finished scan, because they read its files; installers only need
        // the page to be idle.
        if (Tab == FileTab.Archives && !_archivesComputed && HasScan && !_source.IsScanning && !IsBusy)
            await ComputeArchivesAsync();
        else if (Tab == FileTab.Installers && !_installersComputed && !IsBusy)
            await ComputeInstallersAsync();
    }

    /// <summary>
    /// Takes no cancellation token, so it runs to completion. IsSearching locks the commands and
    /// shows progress meanwhile.
    /// </summary>
    private async Task ComputeArchivesAsync()
    {
        IsSearching = true;
        _cleaning.BeginArchiveAnalysis();
        ProgressText = "Recherche des archives déjà extraites…";
        ProgressValue = 0;
        RefreshCommands();

        try
        {
            var results = _source.Results;
            // Les jeux d'abord (la liste est relue) : leurs dossiers sont écartés de la recherche.
            var gameRoots = await GameRootsAsync(CancellationToken.None);
            var scope = ArchiveScope.ForCurrentUser(gameRoots);

            var (findings, scanned) = await Task.Run(() =>
            {
                var found = results
                    .SelectMany(r => ArchiveAnalyzer.Analyze(r, scope))
                    .OrderByDescending(static s => s.Size)
                    .ThenBy(static t => t.ArchivePath, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // CleaningSession reçoit les fichiers de l'analyse qui forment chaque archive ;
                // les autres fichiers du dossier n'entrent pas sur la liste.
                var bigFiles = new List<FileEntry>();
                // For each finding, looks up the archive's parent folder in every scan result and
                // keeps only the big files listed among the finding's parts.
                foreach (var finding in found)
                {
                    foreach (var result in results)
                    {
                        var parent = Path.GetDirectoryName(finding.ArchivePath);
                        var directory = parent is null ? null : result.Find(parent);
                        if (directory is not null)
                            bigFiles.AddRange(directory.BigFiles.Where(b => finding.Parts.Contains(b.FullPath, StringComparer.OrdinalIgnoreCase)));
                    }
                }

                return (found, bigFiles);
            });

            var rows = await Task.Run(() => findings.Select(f => new ArchiveRowViewModel(this, f, _cleaning.ProtectionReason(f.ArchivePath))).ToList());

            // The session receives the findings, the matched big files and the scope, and returns
            // the token later previews need.
            _archiveToken = _cleaning.CompleteArchiveAnalysis(findings, scanned, scope);
            _archives = rows;
            _ticked[FileTab.Archives].Clear();
            _archivesComputed = true;

            ArchiveRows.Clear();
            foreach (var row in rows)
                ArchiveRows.Add(row);

            RecoverableChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Only success sets the computed flag, so after a failure the tab computes again the
            // next time it opens.
            Error = "Les archives n'ont pas pu être recherchées dans l'analyse. Relance l'analyse.";
        }
        finally
        {
            _cleaning.EndArchiveAnalysis();
            IsSearching = false;
            NotifyLists();
        }
    }

    private async Task ComputeInstallersAsync()
    {
        IsSearching = true;
        ProgressText = "Lecture du dossier Téléchargements…";
        ProgressValue = 0;
        RefreshCommands();

        try
        {
            var downloads = _cleaning.DownloadsFolder;
            var days = await _cleaning.BeginInstallerSearchAsync();
            // Read once, so the finder and every row age files against the same instant.
            var now = _now();
            // Téléchargements à la racine d'un disque : pas de recherche.
            var rootDownloads = InstallerDeletionCheck.IsDriveRoot(downloads);

            // A missing Downloads folder, or one at a drive root, yields an empty list. The search
            // still completes and the tab counts as computed.
            var found = downloads is null || rootDownloads
                ? new List<FileEntry>()
                : await Task.Run(() => InstallerFinder.Find(downloads, days, now).ToList());

            var rows = await Task.Run(() => found.Select(f => new InstallerRowViewModel(this, f, now, _cleaning.ProtectionReason(f.FullPath, oldInstaller: true))).ToList());

            _installerToken = _cleaning.CompleteInstallerSearch(found);
            _installers = rows;
            _ticked[FileTab.Installers].Clear();
            _installersComputed = true;

            InstallerRows.Clear();
            foreach (var row in rows)
                InstallerRows.Add(row);

            // The day count may be known only now, so the header is re-raised.
            OnPropertyChanged(nameof(InstallersHeader));
            if (downloads is null)
                InlineNote = "Le dossier Téléchargements n'a pas pu être déterminé : aucun installeur n'est proposé.";
            else if (rootDownloads)
                InlineNote = "Téléchargements est la racine d'un disque : Lanvaria n'y propose rien.";
            RecoverableChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            Error = "Le dossier Téléchargements n'a pas pu être lu. Réessaie (F5).";
        }
        finally
        {
            _cleaning.EndInstallerSearch();
            IsSearching = false;
            NotifyLists();
        }
    }

    /// <summary>
    /// Runs the deletion flow for the shown tab: snapshot the ticked paths, open the session's
    /// preview (verifying duplicates byte by byte first), show the dialog, await the clean, then
    /// apply the outcome.
    /// </summary>
    private async Task SimulateAsync()
    {
        if (IsPreviewOpen)
            return;

        var tab = Tab;
        // Paths are taken before any await, so ticks that change later do not alter the request.
        var paths = SelectedRows(tab).Select(static r => r.Path).ToList();
        if (paths.Count == 0)
            return;

        IsPreviewOpen = true;
        InlineNote = null;
        RefreshCommands();

        CleanConfirmViewModel? dialog = null;
        CancellationTokenSource? cts = null;

        try
        {
            switch (tab)
            {
                // Each case also needs its tab's token. If the token is missing, no case matches,
                // the dialog stays null and the error below is shown.
                case FileTab.Duplicates when _dupToken is { } token:
                    cts = new CancellationTokenSource();
                    _cts = cts;

                    IsVerifying = true;
                    ProgressText = "Comparaison octet par octet avec les exemplaires conservés…";
                    ProgressValue = 0;
                    RefreshCommands();

                    var progress = new Progress<double>(v => Ui.Post(() =>
                    {
                        if (IsVerifying)
                            ProgressValue = 100 * v;
                    }));

                    dialog = await _cleaning.OpenDuplicatePreviewAsync(
                        new DuplicatePreviewRequest(token, paths), _shell, progress, cts.Token);

                    // Cleared before flagging groups, so the progress view ends when verification
                    // does.
                    IsVerifying = false;

                    // Un groupe qui s'avère différent est décoché.
                    FlagNotIdentical(token.NotIdentical);

                    // A null dialog after cancellation means the user stopped the verification,
                    // not that the preview failed.
                    if (dialog is null && cts.IsCancellationRequested)
                    {
                        InlineNote = "Vérification annulée : rien n'a été supprimé.";
                        return;
                    }
                    break;

                case FileTab.Archives when _archiveToken is { } token:
                    dialog = await _cleaning.OpenArchivePreviewAsync(new ArchivePreviewRequest(token, paths), _shell);
                    break;

                case FileTab.Installers when _installerToken is { } token:
                    dialog = await _cleaning.OpenInstallerPreviewAsync(new InstallerPreviewRequest(token, paths), _shell);
                    break;
            }

            if (dialog is null)
            {
                // The session's own guard message is preferred over the generic text.
                Error = _cleaning.GuardError
                    ?? "La simulation n'a pas pu être préparée (une analyse, une recherche ou un nettoyage est peut-être en cours). Relance la recherche puis réessaie.";
                return;
            }

            // A dismissed dialog returns false, and nothing runs.
            if (!await _dialogs.ShowAsync(dialog))
                return;

            // Without an execution task, nothing was started, so there is no outcome to apply.
            if (dialog.Execution is not { } executionTask)
                return;

            try
            {
                var outcome = await executionTask;

                if (outcome is not null)
                {
                    _outcomeTab = tab;
                    // The Outcome setter raises OutcomeLines before ApplyOutcome fills
                    // PartialSetLines. That is why both line properties are raised again
                    // afterwards.
                    PartialSetLines = Array.Empty<string>();
                    Outcome = outcome;
                    ApplyOutcome(tab, outcome);
                    OnPropertyChanged(nameof(OutcomeLines));
                    OnPropertyChanged(nameof(HasOutcomeLines));
                }
            }
            catch (Exception)
            {
                Error = "La suppression s'est arrêtée à cause d'une erreur inattendue. Consulte l'historique pour voir ce qui a été fait.";
            }
        }
        finally
        {
            // Runs on every exit, including the early returns, so the page never stays locked in
            // the preview or verification state.
            IsVerifying = false;

            if (cts is not null)
            {
                // Clears _cts only if it still holds this run's source, so another run's source is
                // never cleared.
                if (ReferenceEquals(_cts, cts))
                    _cts = null;
                cts.Dispose();
            }

            IsPreviewOpen = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Any group holding a path that verification found not identical has every copy unticked and
    /// is marked, not just the differing copy.
    /// </summary>
    private void FlagNotIdentical(IReadOnlySet<string> paths)
    {
        if (paths.Count == 0) return;

        foreach (var group in Groups.Where(g => g.Copies.Any(c => paths.Contains(c.Path))))
        {
            foreach (var c in group.Copies)
                _ticked[FileTab.Duplicates].Remove(c.Path);

            group.NotIdentical = true;
        }

        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SelectedCount));
    }

    /// <summary>
    /// Collects the paths the outcome reports as successfully handled and removes them from the
    /// tab's ticks before pruning the rows.
    /// </summary>
    private void ApplyOutcome(FileTab tab, CleanOutcome outcome)
    {
        var gone = Entries(outcome).Where(static e => e.Success).Select(static e => e.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _ticked[tab].ExceptWith(gone);

        switch (tab)
        {
            case FileTab.Duplicates:
                foreach (var g in Groups)
                    g.Copies.RemoveAll(c => gone.Contains(c.Path));

                // A group left with fewer than two copies has no duplicate anymore and leaves the
                // list; the ticks are then cut down to the copies still shown.
                _groups = _groups.Where(static g => g.Copies.Count >= 2).ToList();

                var kept = Groups.SelectMany(static g => g.Copies).Select(static c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                _ticked[tab].IntersectWith(kept);
                RebuildDuplicateItems();
                break;

            case FileTab.Archives:
                // Une archive entamée reste proposée, avec le nombre de ses parties déjà à la corbeille.
                var partial = new List<string>();
                // Plan items that carry a group key are grouped by that key, which is matched
                // against the archive row's path. With no plan, the list is empty.
                var groups = outcome.Preview.Plan?.Items
                    .Where(static i => i.Group is not null)
                    .GroupBy(static i => i.Group!, StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<IGrouping<string, PlanDisplayItem>>();

                // Starting from every gone path lets an archive without grouped parts leave the
                // list once its own path succeeded.
                var fullyGone = new HashSet<string>(gone, StringComparer.OrdinalIgnoreCase);
                foreach (var set in groups)
                {
                    var expected = set.Count();
                    var done = set.Count(i => gone.Contains(i.Path));
                    // For a set of three parts: three gone removes the row; one gone adds a
                    // partial line, marks the row incomplete and unticks it; none gone leaves the
                    // row as it is.
                    if (done == expected)
                    {
                        fullyGone.Add(set.Key);
                        continue;
                    }

                    // A set that is only partly gone keeps its row, even if the archive path
                    // itself succeeded.
                    fullyGone.Remove(set.Key);
                    if (done == 0)
                        continue;

                    partial.Add(PartialSetText(done, expected) + " (" + Path.GetFileName(set.Key) + ")");
                    var row = _archives.FirstOrDefault(r => string.Equals(r.Path, set.Key, StringComparison.OrdinalIgnoreCase));
                    if (row is not null)
                    {
                        row.MarkIncomplete(done);
                        _ticked[tab].Remove(row.Path); // pas la deuxième partie toute seule
                    }
                }

                PartialSetLines = partial;

                _archives = _archives.Where(r => !fullyGone.Contains(r.Path)).ToList();
                ArchiveRows.Clear();
                foreach (var r in _archives) ArchiveRows.Add(r);
                break;

            default:
                _installers = _installers.Where(r => !gone.Contains(r.Path)).ToList();
                InstallerRows.Clear();
                foreach (var r in _installers) InstallerRows.Add(r);
                break;
        }

        // Every remaining row re-reads its tick state after the sets changed.
        foreach (var row in RowsOf(tab))
            row.RefreshSelection();

        NotifyLists();
        RecoverableChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Closing the bar clears Error; setting it to true does nothing.
    /// </summary>
    public bool IsErrorOpen
    {
        get => Error is not null;
        set { if (!value) Error = null; }
    }

    /// <summary>
    /// Closing the bar drops the outcome for every tab.
    /// </summary>
    public bool IsOutcomeOpen
    {
        get => Outcome is not null && _outcomeTab == Tab;
        set { if (!value) Outcome = null; }
    }

    /// <summary>
    /// Singular for one part: (1, 3) uses the singular sentence, (2, 3) the plural one.
    /// </summary>
    public static string PartialSetText(int sent, int total) =>
        sent == 1
            ? "Jeu d'archives incomplet : 1 partie sur " + Fr.Count(total) + " est à la corbeille. Restaure-la depuis la corbeille, ou supprime le reste toi-même."
            : $"Jeu d'archives incomplet : {Fr.Count(sent)} parties sur {Fr.Count(total)} sont à la corbeille. Restaure-les depuis la corbeille, ou supprime le reste toi-même.";

    /// <summary>
    /// Parts without a report contribute no entries.
    /// </summary>
    private static IEnumerable<CleanEntryResult> Entries(CleanOutcome o) =>
        o.Parts.Where(static p => p.Report is not null).SelectMany(static p => p.Report!.Entries);

    /// <summary>
    /// Counts only successful entries that went to the recycle bin.
    /// </summary>
    public int OutcomeSentCount => Outcome is null ? 0 : Entries(Outcome).Count(static e => e.Success && e.Method == DeleteMethod.RecycleBin);

    /// <summary>
    /// Nothing sent gives the empty title. A clean finish needs no failures, no locked bytes and no
    /// cancellation; anything else gives the title with points to check.
    /// </summary>
    public string OutcomeTitle => Outcome is null ? "" : OutcomeSentCount == 0 ? "Rien n'a été envoyé à la corbeille" : !HasFailures && Outcome.LockedBytes <= 0 && !Outcome.Cancelled ? "Suppression terminée" : "Suppression terminée, avec des points à voir";

    public string OutcomeMessage => Outcome is not { } o ? ""
        : OutcomeSentCount == 0 ? "Aucun fichier n'a été supprimé. Le détail est ci-dessous."
        : $"{Fr.Files(OutcomeSentCount)} envoyé{(OutcomeSentCount > 1 ? "s" : "")} à la corbeille ({ByteFormat.Format(o.SentToBinBytes)}). L'espace sera libéré quand tu la videras.";

    // Un jeu d'archives entamé se dit une seule fois, même si la ligne a été raflée par un
    // échec plus haut dans le bilan.
    public IReadOnlyList<string> OutcomeLines => Outcome is null
        ? Array.Empty<string>()
        : PartialSetLines.Concat(Outcome.Lines.Where(static l => !l.Contains("définitiv", StringComparison.OrdinalIgnoreCase))).Distinct().ToList();

    public bool HasOutcomeLines => OutcomeLines.Count > 0;

    /// <summary>
    /// Recomputed on every read; each failed entry becomes a row with its path, its formatted size
    /// and a reason.
    /// </summary>
    public IReadOnlyList<LeftoverFailureRow> Failures => Outcome is null
        ? Array.Empty<LeftoverFailureRow>()
        : Entries(Outcome).Where(static e => !e.Success)
            .Select(static e =>
            {
                var recycleOnly = e.Failure is CleanFailure.RecycleBinUnavailable or CleanFailure.TooLargeForRecycleBin or CleanFailure.RecycleBinRefused;
                return new LeftoverFailureRow(e.Path, ByteFormat.Format(e.Size), recycleOnly ? RecycleOnlyReason : e.Error ?? "Échec : laissé en place.", recycleOnly);
            })
            .ToList();

    /// <summary>
    /// Built from the failed entries, so any failed entry opens the failure list.
    /// </summary>
    public bool HasFailures => Failures.Count > 0;

    public bool OffersOpenBin => Outcome is { SentToBinBytes: > 0 };

    /// <summary>
    /// The severity depends on an exact match with the clean-finish title string.
    /// </summary>
    public InfoBarSeverity OutcomeSeverityValue => Outcome is null ? InfoBarSeverity.Informational
        : OutcomeSentCount == 0 ? InfoBarSeverity.Error
        : OutcomeTitle == "Suppression terminée" ? InfoBarSeverity.Success
        : InfoBarSeverity.Warning;

    [RelayCommand]
    private void OpenRecycleBin() => Run(_shell.OpenRecycleBin, "La corbeille n'a pas pu s'ouvrir. Ouvre-la depuis le Bureau.");

    [RelayCommand]
    private void OpenFailure(string? path)
    {
        if (!string.IsNullOrEmpty(path)) OpenInExplorer(path);
    }

    public void OpenInExplorer(string path) =>
        Run(() => _shell.OpenInExplorer(path), "L'Explorateur n'a pas pu s'ouvrir sur ce fichier. Il a peut-être été déplacé : relance la recherche.");

    /// <summary>
    /// Shell actions that throw show the given message instead of propagating.
    /// </summary>
    private void Run(Action action, string error)
    {
        try { action(); }
        catch (Exception) { Error = error; }
    }

    /// <summary>
    /// A session state change also runs the source check, so the tabs follow the scan state.
    /// </summary>
    protected override void OnSessionStateChanged()
    {
        base.OnSessionStateChanged();
        OnSourceChanged();
    }

    /// <summary>
    /// Le début d'une analyse et chaque nouveau résultat vident les trois onglets : les anciens
    /// résultats ne valent plus, on ne laisse pas cliquer une suppression dessus. Une fois
    /// l'analyse finie, l'onglet affiché se recalcule.
    /// </summary>
    private void OnSourceChanged()
    {
        // Both are edges: started only on the first call that sees scanning, ended only on the
        // first call after scanning stops.
        var started = _source.IsScanning && !_scanWasRunning;
        var ended = !_source.IsScanning && _scanWasRunning;
        _scanWasRunning = _source.IsScanning;

        // Resets on a scan start or on any new result list. While a scan runs, no tab recomputes;
        // the ended branch below does that once the scan stops.
        if (started || !ReferenceEquals(_shownResults, _source.Results))
        {
            var hadResults = HasDuplicateResults || _archives.Count > 0 || _installers.Count > 0;

            _shownResults = _source.Results;
            ClearDuplicates();
            _archives = new List<ArchiveRowViewModel>();
            _installers = new List<InstallerRowViewModel>();
            _archiveToken = null;
            _installerToken = null;
            foreach (var set in _ticked.Values) set.Clear();
            _archivesComputed = _installersComputed = false;
            ArchiveRows.Clear();
            InstallerRows.Clear();
            // The note appears only if something was shown before, so an empty page gets no
            // warning.
            if (hadResults) InlineNote = ScanChangedNote;
            RecoverableChanged?.Invoke(this, EventArgs.Empty);

            if (!_source.IsScanning)
                TabComputation = EnsureTabComputedAsync();
        }
        // The scan has ended on the results it already handed on while finishing.
        else if (ended)
            TabComputation = EnsureTabComputedAsync();

        NotifyLists();
    }

    /// <summary>
    /// Drops the groups, the token, the ticks and the stats, and rebuilds the empty flat list.
    /// </summary>
    private void ClearDuplicates()
    {
        _groups = new List<DuplicateGroupViewModel>();
        _dupToken = null;
        _ticked[FileTab.Duplicates].Clear();
        HasDuplicateResults = false;
        StatsText = null;
        RebuildDuplicateItems();
        RecoverableChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Cleaning state lives in the session, so its derived properties are raised by hand.
    /// </summary>
    private void SyncCleaning()
    {
        OnPropertyChanged(nameof(IsCleaning));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CleanStageText));
        OnPropertyChanged(nameof(CleanProgressValue));
        RefreshCommands();
    }

    /// <summary>
    /// Raises every property derived from the row lists and search flags, then refreshes the
    /// commands. It runs after each search, outcome and source change.
    /// </summary>
    private void NotifyLists()
    {
        OnPropertyChanged(nameof(HasScan));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(Groups));
        OnPropertyChanged(nameof(HasDuplicateResults));
        OnPropertyChanged(nameof(ShowRescan));
        OnPropertyChanged(nameof(PrimaryText));
        OnPropertyChanged(nameof(PrimaryToolTip));
        RefreshCommands();
    }

    /// <summary>
    /// Both commands read the busy, preview and scan state, which their own notifications do not
    /// cover.
    /// </summary>
    private void RefreshCommands()
    {
        PrimaryCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
    }
}
