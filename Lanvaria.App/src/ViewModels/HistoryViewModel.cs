using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Storage;
using Wpf.Ui.Controls;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Page « Historique » : ce qui a été supprimé, nettoyage par nettoyage,
/// dossier par dossier.
///
/// Les dates se saisissent comme en France (jj/mm/aaaa) et se filtrent par
/// jours QU'ON VOIT : un fichier supprimé le 1er juillet entre dans « du 1/7 au
/// 1/7 ». Le fuseau sert une seule fois, à convertir ces jours-là en UTC ;
/// la borne haute couvre tout le dernier jour, sinon un fichier supprimé à 0h04
/// disparaîtrait d'un filtre « jusqu'au 1er juillet ».
/// </summary>
public sealed partial class HistoryViewModel : ObservableObject
{
    /// <summary>La phrase honnête quand la base est absente (48.4).</summary>
    public const string Unavailable =
        "Historique indisponible : la base locale n'a pas pu être ouverte. Les nettoyages "
        + "ne sont pas enregistrés. Relance Lanvaria pour réessayer.";

    private readonly IHistoryStore _store;
    private readonly HistoryStatus _history;
    private readonly ISaveFileService _save;
    private readonly ICsvWriter _csv;
    private readonly IShellActions _shell;
    private readonly IUiDispatcher _ui;
    private readonly Func<DateTime> _today;

    /// <summary>
    /// Incremented by each load before its query runs; only the load holding the latest number may
    /// fill the table, show an error or clear the loading flag.
    /// </summary>
    private int _loadGeneration;

    // Le champ chemin se filtre en direct, mais sans une requête par frappe :
    // on attend que l'utilisateur marque une pause (36.5). 0 désactive
    // l'attente -- les tests s'en servent pour ne pas l'attendre en vrai.
    private readonly TimeSpan _pathDebounce;
    /// <summary>
    /// Cancelled by every immediate load so that a pending keystroke wait does not run a second,
    /// redundant search afterwards.
    /// </summary>
    private CancellationTokenSource? _debounce;

    /// <summary>Tant que ça charge la première fois, pas d'état vide -- 0 ligne
    /// avant le premier rapport, sinon l'invitation s'affiche pour un instant
    /// à chaque ouverture (37.3).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyState))]
    private bool _isLoading;

    /// <summary>Premier jour inclus.</summary>
    [ObservableProperty]
    private DateTime? _fromDate;

    /// <summary>Dernier jour inclus.</summary>
    [ObservableProperty]
    private DateTime? _toDate;

    // Effacer la plage avance les deux dates l'une après l'autre : sans ce drapeau
    // chaque setter lance sa propre recherche, dont la seconde arrive souvent avant
    // la première et se fait effacer -- le tableau restait sur l'ancien filtre alors
    // que le champ le disait « tout » (42.4).
    private bool _suspendFilters;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLoadErrorOpen))]
    private string? _loadError;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsExportResultOpen))]
    private string? _exportResult;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExportSeverity))]
    private bool _exportSucceeded;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenExportFolder))]
    private string? _exportedPath;

    /// <summary>Le dernier chargement lancé (36.0). Asynchrone : il ne doit pas
    /// figer le thread principal le temps que la page s'ouvre. Attendable en test.</summary>
    public Task Current { get; private set; } = Task.CompletedTask;

    public HistoryViewModel(IHistoryStore store, HistoryStatus history, ISaveFileService save, ICsvWriter csv,
        IShellActions shell, IUiDispatcher ui, CleaningSession? cleaning = null,
        Func<DateTime>? today = null, TimeSpan? pathDebounce = null)
    {
        _store = store;
        _history = history;
        _save = save;
        _csv = csv;
        _shell = shell;
        _ui = ui;
        _today = today ?? (() => DateTime.Today);
        _pathDebounce = pathDebounce ?? TimeSpan.FromMilliseconds(300);

        // Un nettoyage confirmé est ici sans avoir à fermer la page (37.1) :
        // le rechargement repasse par le thread de l'UI (21.1).
        if (cleaning is not null)
        {
            // The returned task is dropped; LoadCoreAsync catches its own failures and reports
            // them through LoadError.
            cleaning.Cleaned += (_, _) => _ui.Post(() => LoadAsync());
        }
    }

    public ObservableCollection<OperationRowViewModel> Operations { get; } = [];

    /// <summary>Filtre texte sur le chemin (44.3) -- langage du produit : c'est
    /// un chemin, pas un « libellé »/« label ».</summary>
    [ObservableProperty]
    private string _pathFilter = "";

    public bool IsAvailable => _history.IsAvailable;

    /// <summary>Les dates saisies à l'envers : on cherche dans l'autre sens, mais
    /// sans le dire, l'utilisateur croit avoir tout cherché (38.4). null quand
    /// la saisie est dans l'ordre -- on n'interprète rien à sa place.</summary>
    public string? DateHint
    {
        get
        {
            // Equal days count as in order, and a missing bound never produces a hint.
            if (FromDate is not { } from || ToDate is not { } to || to.Date >= from.Date)
            {
                return null;
            }

            // From 10/07 and to 01/07 reads "du 01/07/... au 10/07/...", which matches the swapped
            // range that Range() searches.
            return $"Les dates étaient inversées : la période affichée va du {to:dd/MM/yyyy} au {from:dd/MM/yyyy}.";
        }
    }

    public bool HasDateHint => DateHint is not null;

    public bool IsUnavailableOpen => !IsAvailable;

    public string UnavailableText => Unavailable;

    public bool HasOperations => Operations.Count > 0;

    // Le filtre actif fait partie du message : « aucun fichier » sur une période
    // sans historique tout court est faux pour qui en a un (45.5).
    public bool IsFiltered => FromDate is not null || ToDate is not null || !string.IsNullOrWhiteSpace(PathFilter);

    public string EmptyTitle => IsFiltered ? "Aucune suppression pour ces filtres" : "Aucune suppression pour l'instant";

    public string EmptyHint => IsFiltered
        ? "Change les dates ou le texte recherché, ou reviens à « Tout »."
        : "Chaque nettoyage confirmé apparaîtra ici, avec le détail de chaque fichier.";

    public bool ShowEmptyState => IsAvailable && !IsLoading && !HasOperations;

    partial void OnFromDateChanged(DateTime? value) => FiltersChanged();

    partial void OnToDateChanged(DateTime? value) => FiltersChanged();

    partial void OnPathFilterChanged(string value) => FiltersChanged(true);

    partial void OnExportResultChanged(string? value) => OnPropertyChanged(nameof(CanOpenExportFolder));

    private void FiltersChanged(bool debounce = false)
    {
        OnPropertyChanged(nameof(IsFiltered));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        OnPropertyChanged(nameof(DateHint));
        OnPropertyChanged(nameof(HasDateHint));
        // The labels above are refreshed even while suspended, so the empty-state text follows
        // each cleared field.
        if (_suspendFilters)
        {
            return;
        }

        // Une frappe attend la pause avant de relancer le chargement ; un changement
        // de date le relance tout de suite (46.5).
        if (debounce && _pathDebounce > TimeSpan.Zero)
        {
            // Current points at the wait, so awaiting it in a test covers both the delay and the
            // load.
            Current = DebouncedLoadAsync();
            return;
        }

        LoadAsync();
    }

    /// <summary>Annule l'attente précédente : seule la dernière frappe relance
    /// la recherche (46.4).</summary>
    private async Task DebouncedLoadAsync()
    {
        _debounce?.Cancel();
        var cts = new CancellationTokenSource();
        _debounce = cts;
        try
        {
            await Task.Delay(_pathDebounce, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // A newer keystroke may have replaced the source after this delay finished but before its
        // cancellation was seen.
        if (!ReferenceEquals(cts, _debounce))
        {
            return;
        }

        await LoadCoreAsync();
    }

    /// <returns>La tâche lancée, attendable : repart à l'historique complet sans
    /// changer la page (41.5).</returns>
    [RelayCommand]
    private Task ShowAllAsync()
    {
        // The path field would otherwise start a debounced load here; the single call below
        // reloads immediately instead.
        _suspendFilters = true;
        FromDate = null;
        ToDate = null;
        PathFilter = "";
        _suspendFilters = false;
        FiltersChanged();
        return Current;
    }

    /// <summary>Interprète les saisies dans l'ordre, quitte à les intervertir plutôt
    /// que de rendre un tableau vide qui accuse l'utilisateur (38.4). Bornes en UTC.</summary>
    public (DateTime? From, DateTime? To) Range()
    {
        var from = FromDate;
        var to = ToDate;
        // Only the dates are compared, so the time parts of the picked values never cause a swap.
        if (from is { } rangeFrom && to is { } rangeTo && rangeTo.Date < rangeFrom.Date)
        {
            (from, to) = (to, from);
        }

        // Marking the day as Local makes ToUniversalTime shift it from the machine's zone: at
        // UTC+2, 01/07 becomes 30/06 22:00 UTC.
        DateTime? utcFrom = from is { } jour
            ? DateTime.SpecifyKind(jour.Date, DateTimeKind.Local).ToUniversalTime()
            : null;
        // The bound is the start of the next local day minus one tick: at UTC+2, 01/07 gives 01/07
        // 21:59:59.9999999 UTC.
        var utcTo = to is { } dernier
            ? DateTime.SpecifyKind(dernier.Date.AddDays(1), DateTimeKind.Local).ToUniversalTime().AddTicks(-1)
            : (DateTime?)null;
        return (utcFrom, utcTo);
    }

    /// <returns>La tâche lancée, attendable : porte la gestion d'erreur (37.2) --
    /// sinon un échec de la base, rare mais possible (fichier supprimé à chaud,
    /// verrou), plantait le processus au lieu de dire la page indisponible.</returns>
    public Task LoadAsync()
    {
        _debounce?.Cancel();
        Current = LoadCoreAsync();
        return Current;
    }

    // En tâche de fond (36.0) : tourne aussi à chaud (nettoyage confirmé),
    // sans jamais figer l'interface.
    private async Task LoadCoreAsync()
    {
        if (!IsAvailable)
        {
            return;
        }

        // Range and filter are read before the await, so edits made during the query do not mix
        // into this load.
        var generation = ++_loadGeneration;
        var (from, to) = Range();
        var filter = PathFilter;

        // Première ouverture : pas d'« aucune suppression » avant d'avoir cherché.
        IsLoading = true;
        try
        {
            // The query runs off the UI thread; the collection is only touched after the
            // generation check below.
            var operations = await Task.Run(() => _store.Operations(from, to, filter));

            // Plus utile si un chargement plus récent a été lancé entre-temps (36.0).
            if (generation != _loadGeneration)
            {
                return;
            }

            Operations.Clear();
            foreach (var operation in operations)
            {
                // Chaque opération lit ses lignes en tâche de fond, avec le même filtre.
                Operations.Add(new OperationRowViewModel(operation,
                    id => Task.Run(() => _store.Entries(id, filter))));
            }

            LoadError = null;
        }
        catch (Exception)
        {
            // Seulement s'il est encore le plus récent : un chargement abandonné
            // n'affiche pas d'erreur par-dessus celui qui le remplace.
            if (generation == _loadGeneration)
            {
                LoadError = "L'historique n'a pas pu être lu. Ferme puis rouvre la page ; si ça se reproduit, relance Lanvaria.";
            }
        }
        finally
        {
            // Seul le chargement à jour retire l'indicateur : un chargement périmé
            // ne l'éteint pas sous celui qui le remplace (39.3).
            if (generation == _loadGeneration)
            {
                IsLoading = false;
            }

            // Raised for stale loads too, which is harmless because they only re-read the current
            // state.
            OnPropertyChanged(nameof(HasOperations));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    /// <summary>La bannière d'erreur ne se ferme que par sa croix -- elle ne
    /// s'efface plus sous l'utilisateur.</summary>
    public bool IsLoadErrorOpen
    {
        get => LoadError is not null;
        // The banner can only be closed this way; setting true does nothing.
        set { if (!value) LoadError = null; }
    }

    /// <summary>Nom proposé pour l'export, horodaté en la date de l'ordinateur (49.6).</summary>
    public string DefaultExportName => $"lanvaria-historique-{_today():yyyy-MM-dd}.csv";

    public InfoBarSeverity ExportSeverity => ExportSucceeded ? InfoBarSeverity.Success : InfoBarSeverity.Error;

    /// <summary>Le bouton « Afficher dans le dossier » ne sert qu'à l'issue d'un
    /// export réussi, et tant que sa bannière est là (51.4).</summary>
    public bool CanOpenExportFolder => ExportedPath is not null && IsExportResultOpen;

    /// <summary>La bannière d'export ne se ferme que par sa croix, comme celle
    /// d'erreur -- elle ne s'efface plus sous l'utilisateur (44.1).</summary>
    public bool IsExportResultOpen
    {
        get => ExportResult is not null;
        set { if (!value) ExportResult = null; }
    }

    /// <summary>
    /// Depends only on the history status, which the constructor never re-raises, so it is
    /// evaluated once.
    /// </summary>
    private bool CanExport() => IsAvailable;

    /// <returns>La tâche lancée, attendable : exporter beaucoup de lignes ne doit
    /// pas geler la fenêtre le temps de l'écriture (36.5).</returns>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // A null or empty path means the dialog was cancelled, and the previous banner stays as it
        // is.
        var path = _save.AskCsvPath(DefaultExportName);
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        // The export uses the same swapped, UTC-converted range and path text as the table.
        var (from, to) = Range();
        var filter = PathFilter;
        try
        {
            var count = await Task.Run(() =>
            {
                var rows = _store.Rows(from, to, filter);
                _csv.Write(rows, path);
                // The reported count is the number of rows written.
                return rows.Count;
            });

            ExportSucceeded = true;
            ExportedPath = path;
            // Zero and one are singular: 1 gives "ligne exportée", 2 gives "lignes exportées".
            ExportResult = $"{Fr.Count(count)} ligne{(count > 1 ? "s" : "")} exportée{(count > 1 ? "s" : "")} dans {Path.GetFileName(path)}.";
        }
        catch (Exception e)
        {
            // Sans ce drapeau, la bannière Succès du dernier export RESTAIT derrière
            // l'erreur d'export (51.2).
            ExportSucceeded = false;

            // Ne garder le chemin que là où l'export a marché, sinon un ancien
            // export ouvre le mauvais dossier.
            ExportedPath = null;
            ExportResult = $"L'export n'a pas pu être écrit ({e.Message}). Choisis un autre dossier, ou ferme le fichier s'il est ouvert dans Excel, puis réessaie.";
        }
    }

    [RelayCommand]
    private void OpenExportFolder()
    {
        if (ExportedPath is not { } path)
        {
            return;
        }

        try
        {
            _shell.OpenInExplorer(path);
        }
        catch (Exception)
        {
            // L'Explorateur peut refuser : la bannière ne ment plus en promettant
            // une ouverture qui n'a pas eu lieu (50.1).
            ExportResult = "L'Explorateur n'a pas pu s'ouvrir sur le fichier exporté.";
        }
    }
}
