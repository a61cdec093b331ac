/*
 * Runs the leftover-folder search, turns its result into rows the user can tick, and hands the
 * ticked rows to the cleaning session for a preview and a deletion. A search goes through the
 * scanner service, then removes user-excluded paths in Apply. Apply rebuilds the rows, trims the
 * ticks kept from the last search and stores the token returned by the session. RebuildItems then
 * sorts the rows into two sections and flattens them into Items for the list. Ticks are kept by
 * path across searches, together with the row signature taken at tick time. Session state changes
 * are posted through the UI dispatcher so busy flags and command availability follow cleaning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Software;
using Wpf.Ui.Controls;

namespace Lanvaria.App.ViewModels;

/// <summary>Recherche et décide. Une racine ne s'appelle jamais « orpheline » : rien ne prouve qu'elle l'est.</summary>
public sealed partial class LeftoversViewModel : ObservableObject
{
    private readonly ILeftoverScanService _scanner;
    private readonly CleaningSession _session;
    private readonly IConfirmDialogService _dialogs;
    private readonly IShellActions _shell;
    private readonly ILeftoverExclusions _exclusions;
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Injectable clock, read once per applied result and passed to every row built from it; it
    /// defaults to the UTC system clock.
    /// </summary>
    private readonly Func<DateTime> _now;

    /// <summary>Tout ce qui la voit : Espace, analyse globale, trajets d'écrans. Identifiant stable.</summary>
    public const string Kind = "restes";
    public const string OperationTitle = "Restes de logiciels";
    public const string SnapshotIncompleteText =
        "La liste des logiciels installés n'a pas pu être lue en entier : les résultats sont moins fiables.";
    /// <summary>Texte fixe pour les lignes : le motif brut s'affiche dans Détails, jamais à l'écran.</summary>
    public const string TooLargeReason = "Trop volumineux pour la corbeille : supprime-le toi-même depuis l'Explorateur.";

    /// <summary>
    /// Belongs to the running search only; it is null when no search runs, so Cancel then does
    /// nothing.
    /// </summary>
    private CancellationTokenSource? _cts;
    private int _generation;
    /// <summary>
    /// Returned by the session when a search completes; SimulateAsync refuses to build a preview
    /// without it, so no deletion can start before a finished search.
    /// </summary>
    private LeftoverScanToken? _token;
    /// <summary>
    /// Ticked paths, compared case-insensitively, so one folder ticked under two spellings counts
    /// once; they survive searches and Apply trims them to rows that are still selectable.
    /// </summary>
    private readonly HashSet<string> _ticked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Row signature recorded when the path was ticked; Apply compares it with the new row so a
    /// folder that changed in between is unticked instead of deleted as it was.
    /// </summary>
    private readonly Dictionary<string, string> _tickSignatures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the IsMachineWide value of each collapsed section (false, true or both); it outlives
    /// RebuildItems, which recreates the section objects each time.
    /// </summary>
    private readonly HashSet<bool> _collapsed = new();
    /// <summary>
    /// All rows left after exclusions, in scan order; sorting happens only when Items is rebuilt.
    /// </summary>
    private List<LeftoverRowViewModel> _rows = new();

    /// <summary>
    /// Flat list for the view: each section header, followed by its rows only when that section is
    /// expanded.
    /// </summary>
    public ObservableCollection<object> Items { get; } = new();
    public IReadOnlyList<LeftoverSectionViewModel> Sections { get; private set; } = Array.Empty<LeftoverSectionViewModel>();
    public IReadOnlyList<LeftoverRowViewModel> Rows => _rows;
    public LeftoverResult? Result { get; private set; }

    public LeftoversViewModel(
        ILeftoverScanService scanner, CleaningSession session, IConfirmDialogService dialogs, IShellActions shell,
        ILeftoverExclusions exclusions, IUiDispatcher ui, Func<DateTime>? nowUtc = null)
    {
        _scanner = scanner;
        _session = session;
        _dialogs = dialogs;
        _shell = shell;
        _exclusions = exclusions;
        _ui = ui;
        _now = nowUtc ?? (() => DateTime.UtcNow);
        // Posting through the dispatcher runs SyncCleaning on the UI side whichever thread raises
        // StateChanged.
        _session.StateChanged += (_, _) => _ui.Post(SyncCleaning);
        SortOptions = new[]
        {
            new LeftoverSortOption(LeftoverSort.Size, "Taille"),
            new LeftoverSortOption(LeftoverSort.Confidence, "Confiance"),
            new LeftoverSortOption(LeftoverSort.Name, "Nom"),
        };
        // Size is the first option, so rows start sorted by descending size.
        _selectedSort = SortOptions[0];
    }

    /// <summary>Charge l'état d'exécution propre aux restes (entrées d'élévation en attente). À recevoir quand l'écran s'ouvre.</summary>
    public async Task InitializeAsync()
    {
        await _session.InitializeAsync();
        // Unavailable is read from the session, so it can only change once the session has loaded
        // its state.
        OnPropertyChanged(nameof(Unavailable));
        OnPropertyChanged(nameof(IsUnavailable));
    }

    public bool IsCleaning => _session.IsCleaning;
    public bool IsBusy => IsScanning || IsCleaning;
    public bool HasRows => _rows.Count > 0;
    public bool ShowEmptyState => !HasRows && !IsScanning;

    public string EmptyTitle => HasScanned ? "Aucun reste trouvé." : "Aucune recherche pour l'instant";

    public string EmptyHint => !HasScanned
        ? "Lance « Rechercher les restes » (F5). La recherche ne supprime rien : tu décideras ensuite, dossier par dossier."
        : Result is null
            ? ""
            : $"{Fr.Count(Result.FoldersExamined)} dossiers examinés : chacun se rattache à un logiciel installé, au système, ou a été écarté par prudence.";

    public string CleanStageText => _session.CleanStage ?? "Envoi à la corbeille…";
    /// <summary>
    /// The session progress is scaled by 100 for the progress bar, so 0.25 shows as 25.
    /// </summary>
    public double CleanProgressValue => 100.0 * _session.CleanProgress;

    /// <summary>
    /// One button with three roles: cancel during a search, open the deletion preview after one,
    /// start a search before any.
    /// </summary>
    public string PrimaryText => IsScanning ? "Annuler" : HasScanned ? "Supprimer…" : "Rechercher les restes";

    public string PrimaryToolTip => IsScanning ? "Arrêter la recherche (Échap)"
        : HasScanned
            ? "Montre exactement ce qui sera envoyé à la corbeille, avant toute suppression"
            : "Rechercher les restes (F5) : rien n'est supprimé";

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsBusy), nameof(PrimaryText), nameof(PrimaryToolTip), nameof(EmptyTitle), nameof(EmptyHint), nameof(ShowEmptyState))]
    private bool _isScanning;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PrimaryText), nameof(PrimaryToolTip), nameof(EmptyTitle), nameof(EmptyHint), nameof(ShowEmptyState))]
    private bool _hasScanned;

    /// <summary>
    /// Has no change notification; it only gates commands and ticking, so each change is followed
    /// by RefreshCommands.
    /// </summary>
    public bool IsPreviewOpen { get; private set; }

    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string? _progressCurrent;
    [ObservableProperty] private double _progressValue;
    [ObservableProperty] private LeftoverSortOption _selectedSort;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsErrorOpen))] private string? _error;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsNotesOpen))] private string? _notesText;

    /// <summary>
    /// A path only counts while its row is still selectable, so a tick left on a row that became
    /// unselectable is not counted.
    /// </summary>
    public int SelectedCount => _rows.Count(r => r.CanSelect && _ticked.Contains(r.Path));

    /// <summary>
    /// During a search the button stays enabled so it can cancel; otherwise a preview or cleaning
    /// blocks it, and after a search at least one tick is needed. Example: searched, nothing
    /// ticked, no preview or cleaning gives false.
    /// </summary>
    private bool CanPrimary() => IsScanning || (!IsPreviewOpen && !IsCleaning && (!HasScanned || SelectedCount > 0));

    /// <summary>
    /// With concurrent executions allowed, the command stays usable while its own SearchAsync is
    /// still running, which is what lets the second press cancel.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPrimary), AllowConcurrentExecutions = true)]
    private async Task PrimaryAsync()
    {
        if (IsScanning)
        {
            Cancel();
            return;
        }

        if (!HasScanned)
        {
            await SearchAsync();
            return;
        }

        await SimulateAsync();
    }

    /// <summary>
    /// Rescan is refused while searching, cleaning or previewing, and Refresh applies the same
    /// check.
    /// </summary>
    private bool CanRescan() => !(IsBusy || IsPreviewOpen);

    [RelayCommand(CanExecute = nameof(CanRescan))]
    private Task RescanAsync() => SearchAsync();

    public void Refresh()
    {
        if (CanRescan())
        {
            // Not awaited; SearchAsync reports its own failures through Error.
            _ = SearchAsync();
        }
    }

    public void Cancel()
    {
        try
        {
            // Null when no search runs, and the call then does nothing.
            _cts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Le jeton vient de se terminer : il n'y a plus rien à annuler.
        }
    }

    // --- Liste triée ------------------------------------------------------------------------

    public IReadOnlyList<LeftoverSortOption> SortOptions { get; }

    public string SummaryText
    {
        get
        {
            // Saturating sums clamp at the maximum instead of wrapping, so very large totals
            // cannot turn negative.
            var total = Saturating.Sum(_rows.Select(r => r.Size));
            var selected = _rows.Where(r => r.CanSelect && _ticked.Contains(r.Path)).ToList();
            // A single row whose size is partial makes the total a lower bound, shown with the "au
            // moins" prefix.
            var partial = _rows.Any(r => r.IsPartial) ? "au moins " : "";
            return $"{Folders(_rows.Count)} · {partial}{ByteFormat.Format(total)} au total · sélection : {Folders(selected.Count)}, "
                   + ByteFormat.Format(Saturating.Sum(selected.Select(r => r.Size)));
        }
    }

    /// <summary>
    /// Plural only above one, so 0 and 1 both use the singular: 1 gives "1 dossier", 3 gives "3
    /// dossiers".
    /// </summary>
    private static string Folders(int n) => Fr.Count(n) + (n > 1 ? " dossiers" : " dossier");

    partial void OnSelectedSortChanged(LeftoverSortOption value)
    {
        // Changing the sort only reorders Items; ticks and collapsed sections are untouched.
        RebuildItems();
    }

    // --- Erreur / notes ---------------------------------------------------------------------

    public bool IsErrorOpen { get => Error is not null; set { if (!value) { Error = null; } } }
    /// <summary>
    /// These setters only close: binding false clears the text, and true is ignored because the
    /// text is what opens the bar.
    /// </summary>
    public bool IsNotesOpen { get => NotesText is not null; set { if (!value) { NotesText = null; } } }

    /// <summary>
    /// False while no result exists, so the warning never shows before a first search.
    /// </summary>
    public bool IsSnapshotIncomplete => Result is { SnapshotComplete: false };

    /// <summary>
    /// Each warning is placed on its own line under the fixed text; with no warning the fixed text
    /// stands alone.
    /// </summary>
    public string? SnapshotText => Result is { Warnings: { Count: > 0 } warnings }
        ? SnapshotIncompleteText + "\n" + string.Join("\n", warnings)
        : SnapshotIncompleteText;

    public const string ProcessNote = "Certains logiciels en cours d'exécution n'ont pas pu être examinés (services Windows) ; cela n'empêche pas la recherche.";

    /// <summary>
    /// Shown only when the result reports at least one process that could not be examined.
    /// </summary>
    public string? ProcessNoteText => Result is { UninspectedProcesses: > 0 } ? ProcessNote : null;
    public bool HasProcessNote => ProcessNoteText is not null;

    /// <summary>Ce que Lanvaria a fait d'un signal partiel. Ça déclare : ni alerte ni échec, donc pas une notice.</summary>
    public string? InfoNotesText => Result is { InfoNotes: { Count: > 0 } notes }
        ? string.Join("\n", notes)
        : null;

    public bool HasInfoNotes => InfoNotesText is not null;

    /// <summary>
    /// Null means the leftover search is available; the reason comes from the session, loaded by
    /// InitializeAsync.
    /// </summary>
    public string? Unavailable => _session.LeftoverUnavailableReason;
    public bool IsUnavailable => Unavailable is not null;

    // --- Temps de recherche & temps forts -----------------------------------------------------

    public TimeSpan? LastDuration { get; private set; }
    public string ExaminedText
    {
        get
        {
            if (Result is not { } r)
            {
                return "";
            }

            // Rounded to whole seconds with a floor of one, so 0.3 s shows as 1 s and 2.6 s as 3
            // s.
            var duration = LastDuration is { } t
                ? " · recherche en " + Math.Max(1, (int)Math.Round(t.TotalSeconds)).ToString(Fr.Culture) + " s"
                : "";
            // The singular is used for 0 and 1, the plural above one, for both counts.
            return $"{Fr.Count(r.FoldersExamined)} {(r.FoldersExamined > 1 ? "dossiers examinés" : "dossier examiné")}, dont {Fr.Count(r.FoldersAssociated)} {(r.FoldersAssociated > 1 ? "rattachés" : "rattaché")} à un logiciel installé ou au système{duration}";
        }
    }

    // --- Progrès & résultats ------------------------------------------------------------------

    private sealed class ScanProgress : IProgress<LeftoverScanProgress>
    {
        private readonly LeftoversViewModel _owner;
        public ScanProgress(LeftoversViewModel owner) => _owner = owner;

        /// <summary>
        /// Called by the scanner; every report is posted to the UI dispatcher before touching
        /// properties.
        /// </summary>
        public void Report(LeftoverScanProgress value)
        {
            _owner._ui.Post(() =>
            {
                // A report that arrives after the search has ended is dropped, so it cannot
                // overwrite the final state.
                if (!_owner.IsScanning)
                {
                    return;
                }

                // Total 0 means the count is still unknown, so the text shows no count and the bar
                // stays at 0, which also avoids a division by zero.
                _owner.ProgressText = value.Total == 0
                    ? "Recherche des restes…"
                    : $"Recherche des restes… {Fr.Count(value.Done)} / {Fr.Count(value.Total)} dossiers";
                _owner.ProgressCurrent = value.Current;
                _owner.ProgressValue = value.Total > 0 ? 100.0 * value.Done / value.Total : 0;
            });
        }
    }

    /// <summary>
    /// A path is excluded when it equals a rule or lies under it, compared case-insensitively with
    /// trailing backslashes removed. Rule C:\A excludes C:\A and C:\A\B but not C:\AB, because the
    /// prefix test adds a backslash.
    /// </summary>
    private static bool IsExcluded(string path, IReadOnlySet<string> excluded)
    {
        var path_ = path.TrimEnd('\\');
        foreach (var entry in excluded)
        {
            var rule = entry.TrimEnd('\\');
            if (path_.Equals(rule, StringComparison.OrdinalIgnoreCase) || path_.StartsWith(rule + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Recherche les restes. Ne supprime rien ; toute exception est montrée, jamais transformée en « aucun reste ».</summary>
    public async Task SearchAsync()
    {
        // Returns at once without a new result, which AnalyzeForAllAsync reads as a cancellation
        // because Result keeps the same reference.
        if (IsScanning || IsCleaning)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _cts = cts;
        IsScanning = true;
        // Paired with EndLeftoverScan in the finally block, whatever way the search ends.
        _session.BeginLeftoverScan();
        // Cleared here so that an Error seen after the search comes from this search alone.
        Error = null;
        ProgressText = "Recherche des restes…";
        ProgressCurrent = null;
        ProgressValue = 0;
        RefreshCommands();
        try
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var result = await _scanner.ScanAsync(new ScanProgress(this), cts.Token);
            // Covers the scanner call only, not the loading of exclusions.
            LastDuration = clock.Elapsed;
            IReadOnlySet<string> excluded;
            try
            {
                // Loaded on the thread pool; if loading fails the set is empty, so nothing is
                // excluded and the result is still shown.
                excluded = await Task.Run(_exclusions.Load);
            }
            catch (Exception)
            {
                excluded = new HashSet<string>();
            }

            Apply(result, excluded);
        }
        catch (OperationCanceledException)
        {
            // Annulée : rien à afficher, l'état précédent reste.
        }
        catch (RuleFormatException e)
        {
            // The exception message is inserted between fixed sentences that name the rules file
            // to correct.
            Error = "Le fichier de règles des restes est invalide. " + e.Message +
                    ". Corrige le fichier rules\\orphans.json (ou supprime-le pour retrouver la version d'origine) puis relance la recherche.";
        }
        catch (Exception)
        {
            Error = "La recherche des restes s'est arrêtée à cause d'une erreur inattendue. Relance la recherche.";
        }
        finally
        {
            // Cleared before disposal so a later Cancel finds nothing to cancel.
            _cts = null;
            cts.Dispose();
            _session.EndLeftoverScan();
            // Set last, once the session has ended the scan; GlobalAnalysis waits on this flag for
            // a search it joined.
            IsScanning = false;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Lets the global analysis run this page: Unavailable while cleaning, Cancelled when the token
    /// fires or no new result arrives, Failed when Error is set, Done otherwise. Cancelling the
    /// token cancels the search through the registration.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeForAllAsync(CancellationToken ct)
    {
        if (IsCleaning)
        {
            return PageAnalysisOutcome.Unavailable;
        }

        if (ct.IsCancellationRequested)
        {
            return PageAnalysisOutcome.Cancelled;
        }

        // Only Apply replaces Result, so the same reference after waiting means no new result was
        // applied.
        var before = Result;
        if (IsScanning)
        {
            using (ct.Register(Cancel))
            {
                // A search already running is joined rather than restarted, and its result counts
                // for this analysis.
                await GlobalAnalysis.WhenAsync(this, () => !IsScanning);
            }
        }
        else
        {
            // Started before the registration so its setup runs even if the token fires at once.
            var search = SearchAsync();
            using (ct.Register(Cancel))
            {
                await search;
            }
        }

        if (ct.IsCancellationRequested)
        {
            return PageAnalysisOutcome.Cancelled;
        }

        if (Error is not null)
        {
            return PageAnalysisOutcome.Failed;
        }

        // Example: the search was cancelled through Cancel, Result is still the old object, so
        // Cancelled is returned even though Error is null.
        return ReferenceEquals(Result, before) ? PageAnalysisOutcome.Cancelled : PageAnalysisOutcome.Done;
    }

    /// <summary>
    /// Builds the rows, trims the kept ticks, drops ticks whose folder changed, takes a new token
    /// from the session, then rebuilds Items and notifies the properties computed from Result.
    /// </summary>
    private void Apply(LeftoverResult result, IReadOnlySet<string> excluded)
    {
        _generation++;
        Result = result;
        // One timestamp for all rows of this result.
        var now = _now();
        _rows = result.Candidates
            .Where(c => !IsExcluded(c.Path, excluded))
            .Select(c => new LeftoverRowViewModel(
                c,
                result.Folders.TryGetValue(c.Path, out var folder) ? folder : null,
                this,
                now))
            .ToList();

        // Ticks survive only for paths present and selectable in the new result; a ticked folder
        // that disappeared is dropped.
        var selectable = _rows.Where(r => r.CanSelect).Select(r => r.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _ticked.IntersectWith(selectable);

        // Une sélection dont un élément a changé entre-temps est retirée, jamais nettoyée telle quelle.
        foreach (var row in _rows.Where(r => _ticked.Contains(r.Path)))
        {
            // Only ticks with a recorded signature are compared. Example: ticked with signature
            // S1, the new row reports S2, so the tick is removed and the row is flagged as
            // changed.
            if (_tickSignatures.TryGetValue(row.Path, out var signature) && signature != row.Signature)
            {
                _ticked.Remove(row.Path);
                _tickSignatures.Remove(row.Path);
                row.ChangedSinceSelection = true;
            }
        }

        // Signatures are kept only for paths still ticked, so the two collections stay in step.
        foreach (var path in _tickSignatures.Keys.Where(p => !_ticked.Contains(p)).ToList())
        {
            _tickSignatures.Remove(path);
        }

        // The token covers exactly the candidates shown after exclusions; the preview request
        // carries it back to the session.
        _token = _session.CompleteLeftoverScan(_rows.Select(r => r.Candidate));
        HasScanned = true;
        NotesText = result.Notes.Count == 0 ? null : string.Join("\n", result.Notes);
        RebuildItems();
        OnPropertyChanged(nameof(Result));
        OnPropertyChanged(nameof(IsSnapshotIncomplete));
        OnPropertyChanged(nameof(SnapshotText));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(ExaminedText));
        OnPropertyChanged(nameof(ProcessNoteText));
        OnPropertyChanged(nameof(HasProcessNote));
        OnPropertyChanged(nameof(InfoNotesText));
        OnPropertyChanged(nameof(HasInfoNotes));
        // Listeners re-read Recoverable, which depends on the new rows.
        RecoverableChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RebuildItems()
    {
        // Size sorts by descending size then name; Confidence by descending confidence then size;
        // Name by name alone, ignoring case in the current culture.
        IEnumerable<LeftoverRowViewModel> Sorted(IEnumerable<LeftoverRowViewModel> rows) => SelectedSort.Value switch
        {
            LeftoverSort.Confidence => rows.OrderByDescending(r => r.Confidence).ThenByDescending(r => r.Size),
            LeftoverSort.Name => rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => rows.OrderByDescending(r => r.Size).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
        };

        var sections = new List<LeftoverSectionViewModel>();
        // The section of rows that are not machine-wide comes first; a section with no rows is
        // skipped.
        foreach (var machine in new[] { false, true })
        {
            var sectionRows = Sorted(_rows.Where(r => r.IsMachineWide == machine)).ToList();
            if (sectionRows.Count == 0)
            {
                continue;
            }

            // Declared before construction so the toggle callback can read the section it belongs
            // to.
            LeftoverSectionViewModel? section = null;
            section = new LeftoverSectionViewModel(
                machine,
                sectionRows,
                () =>
                {
                    // Reads the section's expanded state when the toggle runs and records it in
                    // _collapsed, then rebuilds, because Items holds a section's rows only while
                    // it is expanded.
                    if (section is not null && section.IsExpanded)
                    {
                        _collapsed.Remove(machine);
                    }
                    else
                    {
                        _collapsed.Add(machine);
                    }

                    RebuildItems();
                },
                !_collapsed.Contains(machine));
            sections.Add(section);
        }

        Sections = sections;
        // Items is emptied and refilled on each rebuild; a collapsed section keeps its header
        // without its rows.
        Items.Clear();
        foreach (var section in sections)
        {
            Items.Add(section);
            if (!section.IsExpanded)
            {
                continue;
            }

            foreach (var row in section.Rows)
            {
                Items.Add(row);
            }
        }

        foreach (var row in _rows)
        {
            // Each row is asked to refresh its selection state, since Apply or a tick change may
            // have altered it.
            row.RefreshSelection();
        }

        OnPropertyChanged(nameof(Sections));
        OnPropertyChanged(nameof(Rows));
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(ShowEmptyState));
        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SelectedCount));
        // The primary command depends on SelectedCount, so its availability is rechecked.
        PrimaryCommand.NotifyCanExecuteChanged();
    }

    // --- Coches -------------------------------------------------------------------------------

    public bool IsTicked(LeftoverRowViewModel row) => row.CanSelect && _ticked.Contains(row.Path);

    /// <summary>
    /// Ignored while a preview is open or cleaning runs, so the selection cannot change under a
    /// deletion. An unselectable row can be unticked but not ticked.
    /// </summary>
    public void SetTicked(LeftoverRowViewModel row, bool ticked)
    {
        if (IsPreviewOpen || IsCleaning)
        {
            return;
        }

        if (ticked && !row.CanSelect)
        {
            return;
        }

        var changed = ticked ? _ticked.Add(row.Path) : _ticked.Remove(row.Path);
        if (ticked)
        {
            // Ticking again records a fresh signature and clears the changed flag, even when the
            // path was already ticked.
            _tickSignatures[row.Path] = row.Signature;
            row.ChangedSinceSelection = false;
        }
        else
        {
            _tickSignatures.Remove(row.Path);
        }

        // Notifications are raised only when the set actually changed.
        if (!changed)
        {
            return;
        }

        OnPropertyChanged(nameof(SummaryText));
        OnPropertyChanged(nameof(SelectedCount));
        PrimaryCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Counts every selectable row of that risk, ticked or not, with a saturating sum.
    /// </summary>
    public long Recoverable(RiskLevel risk) => Saturating.Sum(_rows.Where(r => r.CanSelect && r.Risk == risk).Select(r => r.Size));
    public event EventHandler? RecoverableChanged;

    // --- Simulation & exécution ---------------------------------------------------------------

    private async Task SimulateAsync()
    {
        if (IsPreviewOpen)
        {
            return;
        }

        // The preview uses the ticks as they stand now, limited to selectable rows.
        var ticked = _rows.Where(r => r.CanSelect && _ticked.Contains(r.Path)).ToList();
        if (ticked.Count == 0)
        {
            return;
        }

        // Set before any await so commands and ticking stay blocked while the dialog is open; the
        // finally block resets it.
        IsPreviewOpen = true;
        RefreshCommands();
        try
        {
            var token = _token;
            if (token is null)
            {
                Error = "Relance la recherche des restes avant de simuler la suppression.";
                return;
            }

            var request = new LeftoverPreviewRequest(token, ticked
                .Select(r => new LeftoverPreviewItem(r.Path, r.Size, r.ConfidenceText, r.Warnings,
                    r.Risk == RiskLevel.Risky, r.IsPartial, r.ScoredUnderIncompleteList))
                .ToList());
            // The session returns null when the preview could not be prepared; its own guard
            // message is preferred when it has one.
            var dialog = await _session.OpenLeftoverPreviewAsync(request, _shell);
            if (dialog is null)
            {
                /* Un nettoyage a commencé pendant la préparation de la simulation. */
                Error = _session.GuardError
                    ?? "La simulation n'a pas pu être préparée (un nettoyage est peut-être en cours). Relance la recherche puis réessaie.";
                return;
            }

            Task<CleanOutcome>? execution;
            // A declined dialog, or one that started no execution, ends here with nothing deleted.
            if (!await _dialogs.ShowAsync(dialog) || (execution = dialog.Execution) is null)
            {
                return;
            }

            try
            {
                var outcome = await execution;
                if (outcome is not null)
                {
                    // A null outcome leaves the previous Outcome in place.
                    Outcome = outcome;
                }
            }
            catch (Exception)
            {
                Error = "La suppression s'est arrêtée à cause d'une erreur inattendue. Consulte l'historique pour voir ce qui a été fait.";
            }
        }
        finally
        {
            IsPreviewOpen = false;
            RefreshCommands();
        }

        // Reached only after an execution was awaited, since each earlier return leaves the method
        // right after the finally block.
        if (Outcome is not null)
        {
            /* La liste change après la suppression : une sélection ou un chiffre restés visibles seraient faux. */
            await SearchAsync();
        }
    }

    // --- Actions ------------------------------------------------------------------------------

    /// <summary>Pourquoi ce dossier est là : les indices trouvés, notés, et ce qui n'a pas pu être établi.</summary>
    public FolderExplanation? Explain(string path)
    {
        // Any exception from the scanner becomes null, so the caller gets no explanation rather
        // than an error.
        try
        {
            return _scanner.Explain(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Run turns any failure of the shell action into the given Error text.
    /// </summary>
    public void OpenInExplorer(string path) => Run(() => _shell.OpenInExplorer(path),
        "L'Explorateur n'a pas pu s'ouvrir sur ce dossier. Il a peut-être été supprimé : relance la recherche.");

    public void CopyPath(string path) => Run(() => _shell.CopyPath(path),
        "Le presse-papiers est occupé : réessaie dans un instant.");

    /// <summary>
    /// The exclusion is saved first, on the thread pool; the row leaves the list only once saving
    /// succeeded, and no new search runs.
    /// </summary>
    public async Task ExcludeAsync(LeftoverRowViewModel row)
    {
        if (IsPreviewOpen || IsCleaning)
        {
            return;
        }

        try
        {
            await Task.Run(() => _exclusions.Add(row.Path));
        }
        catch (Exception)
        {
            Error = "Ce dossier n'a pas pu être ajouté aux exclusions. Réessaie ; si ça se reproduit, relance Lanvaria.";
            return;
        }

        _rows.Remove(row);
        _ticked.Remove(row.Path);
        RebuildItems();
        RecoverableChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Catches every exception from the action and shows the given text instead.
    /// </summary>
    private void Run(Action action, string error)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
            Error = error;
        }
    }

    /// <summary>
    /// Posted from the session's StateChanged; re-reads the cleaning state and the command
    /// availability that depends on it.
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
    /// Both commands depend on scanning, cleaning and preview state, so both are rechecked
    /// together.
    /// </summary>
    private void RefreshCommands()
    {
        PrimaryCommand.NotifyCanExecuteChanged();
        RescanCommand.NotifyCanExecuteChanged();
    }

    // --- Suppression : voir le résultat -------------------------------------------------------

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsOutcomeOpen), nameof(OutcomeTitle),
        nameof(OutcomeMessage), nameof(OutcomeLines), nameof(HasOutcomeLines), nameof(OutcomeSeverityValue), nameof(OffersOpenBin),
        nameof(Failures), nameof(HasFailures))]
    private CleanOutcome? _outcome;

    /// <summary>
    /// Closing the result bar clears Outcome, which notifies every property derived from it.
    /// </summary>
    public bool IsOutcomeOpen
    {
        get => Outcome is not null;
        set
        {
            if (!value)
            {
                Outcome = null;
            }
        }
    }

    /// <summary>
    /// Parts without a report are skipped; the entries of all other reports are chained in order.
    /// </summary>
    private static IEnumerable<CleanEntryResult> Entries(CleanOutcome o) => o.Parts.Where(p => p.Report is not null).SelectMany(p => p.Report!.Entries);

    /// <summary>
    /// Counts only entries that succeeded and went to the recycle bin; other deletion methods are
    /// not counted.
    /// </summary>
    public int OutcomeSentCount => Outcome is { } o
        ? Entries(o).Count(e => e.Success && e.Method == DeleteMethod.RecycleBin)
        : 0;

    /// <summary>
    /// Example: 3 folders sent, no failures, no locked or denied bytes, not cancelled, gives the
    /// plain title; one failure turns it into the title with points to check.
    /// </summary>
    public string OutcomeTitle =>
        Outcome is null ? "" :
        OutcomeSentCount == 0 ? "Rien n'a été envoyé à la corbeille" :
        HasFailures || Outcome.LockedBytes > 0 || Outcome.DeniedBytes > 0 || Outcome.Cancelled
            ? "Suppression terminée, avec des points à voir"
            : "Suppression terminée";

    public string OutcomeMessage
    {
        get
        {
            if (Outcome is not { } o)
            {
                return "";
            }

            // The byte total comes from the outcome itself, not from the sizes of the counted
            // entries.
            var sent = OutcomeSentCount;
            return sent == 0
                ? "Aucun dossier n'a été supprimé. Le détail est ci-dessous."
                : Fr.Count(sent) + (sent > 1 ? " dossiers envoyés à la corbeille " : " dossier envoyé à la corbeille ")
                  + "(" + ByteFormat.Format(o.SentToBinBytes) + "). L'espace sera libéré quand tu la videras.";
        }
    }

    public IReadOnlyList<string> OutcomeLines
    {
        get
        {
            if (Outcome is not { } o)
            {
                return Array.Empty<string>();
            }

            var lines = new List<string>();
            // The locked and denied lines are written here first, before the outcome's own lines.
            if (o.LockedBytes > 0)
            {
                lines.Add(ByteFormat.Format(o.LockedBytes) + " verrouillés (en cours d'utilisation) : ferme le logiciel concerné puis relance la suppression.");
            }

            if (o.DeniedBytes > 0)
            {
                lines.Add(ByteFormat.Format(o.DeniedBytes) + " refusés (droits insuffisants) : laissés en place.");
            }

            // Outcome lines that start with the same formatted locked size and the same word are
            // dropped, so the locked bytes appear once; Distinct then removes any exact repeat.
            lines.AddRange(o.Lines.Where(l => !l.StartsWith(ByteFormat.Format(o.LockedBytes) + " verrouillés", StringComparison.Ordinal)));
            return lines.Distinct().ToList();
        }
    }

    public bool HasOutcomeLines => OutcomeLines.Count > 0;

    /// <summary>
    /// Each failed entry becomes a row; a too-large entry gets the fixed text and the flag, any
    /// other shows its error or a fallback.
    /// </summary>
    public IReadOnlyList<LeftoverFailureRow> Failures => Outcome is { } o
        ? Entries(o).Where(e => !e.Success)
            .Select(e => new LeftoverFailureRow(
                e.Path,
                ByteFormat.Format(e.Size),
                e.Failure == CleanFailure.TooLargeForRecycleBin ? TooLargeReason : e.Error ?? "Échec : laissé en place.",
                e.Failure == CleanFailure.TooLargeForRecycleBin))
            .ToList()
        : Array.Empty<LeftoverFailureRow>();

    public bool HasFailures => Failures.Count > 0;

    [RelayCommand]
    private void OpenRecycleBin() => Run(_shell.OpenRecycleBin,
        "La corbeille n'a pas pu s'ouvrir. Ouvre-la depuis le Bureau.");

    /// <summary>
    /// Offered only when some bytes went to the recycle bin.
    /// </summary>
    public bool OffersOpenBin => Outcome is { SentToBinBytes: > 0 };

    [RelayCommand]
    private void OpenFailure(string? path)
    {
        // A null or empty path is ignored.
        if (!string.IsNullOrEmpty(path))
        {
            OpenInExplorer(path);
        }
    }

    /// <summary>
    /// Success is chosen by comparing with the plain title text, so changing that title changes the
    /// severity too; nothing sent gives Error, anything else Warning.
    /// </summary>
    public InfoBarSeverity OutcomeSeverityValue =>
        Outcome is null ? InfoBarSeverity.Informational
        : OutcomeSentCount == 0 ? InfoBarSeverity.Error
        : OutcomeTitle == "Suppression terminée" ? InfoBarSeverity.Success : InfoBarSeverity.Warning;
}
