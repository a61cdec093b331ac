using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Controls;
using Lanvaria.App.Services;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// The scan tool: first the folder tree with sizes and shares, like SpaceSniffer,
/// then the extensions and the largest files, then the treemap.
/// </summary>
public sealed partial class ExplorerViewModel : ScanAwareViewModel
{
    private readonly SettingsRepository _settings;
    private readonly IShellActions _shell;
    private IReadOnlyList<ScanResult>? _shownResults;

    // Onglet affiché : seul un choix de l'utilisateur (pas du code) retient sa racine.
    [ObservableProperty]
    private ScanResult? _selectedResult;
    [ObservableProperty]
    private DirNode? _treemapNode;
    /// <summary>
    /// Confirmation discrète, en dessous de la barre d'actions : affichée jusqu'à sa fermeture,
    /// effacée dès que l'action suivante commence.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInfoOpen))]
    private string? _info;
    /// <summary>
    /// Problème réel (action impossible) dans un bandeau rouge posé juste sous la barre
    /// d'actions : on sait pourquoi et avant de cliquer, et on le voit sans avoir à repérer
    /// la toute petite icône d'avertissement dans la colonne d'actions.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActionErrorOpen))]
    private string? _actionError;

    /// <summary>
    /// Set while LoadResults picks a tab, so that pick is not recorded in _chosenRoot as if the
    /// user had made it.
    /// </summary>
    private bool _selectingFromCode;
    private string? _chosenRoot;

    public const string ExclusionAdded = "Ajouté aux exclusions, pris en compte à la prochaine analyse";

    public ExplorerViewModel(ScanSession session, SettingsRepository settings, IShellActions shell, IUiDispatcher ui)
        : base(session, ui)
    {
        _settings = settings;
        _shell = shell;
        // Shows any results already in the session, so the tab is filled when it opens after a
        // scan.
        LoadResults();
    }

    public ObservableCollection<ScanResult> Results { get; } = new();

    /// <summary>The folder tree, flattened so the virtualized list can show it.</summary>
    public RangeObservableCollection<DirNodeViewModel> Rows { get; } = new();

    [ObservableProperty]
    private IReadOnlyList<ExtensionRow> _extensions = Array.Empty<ExtensionRow>();

    [ObservableProperty]
    private IReadOnlyList<FileRow> _top50 = Array.Empty<FileRow>();

    [ObservableProperty]
    private IReadOnlyList<TreemapItem> _treemapItems = Array.Empty<TreemapItem>();

    /// <summary>Chemin du nœud affiché, du disque à ce nœud (navigation dans la carte).</summary>
    public ObservableCollection<DirNode> Breadcrumb { get; } = new();

    public bool HasResults => Results.Count > 0;
    // La consigne dit sa source : vierge, ou avec l'analyse qui tourne, l'onglet n'a rien à déplorer.
    public string? EmptyTitle => IsScanning ? "Analyse en cours…" : "Aucune analyse pour l'instant";
    public string? EmptyHint => IsScanning
        ? "Chaque disque s'affichera ici dès qu'il sera terminé. Le tableau de bord montre la progression."
        : "Lance une analyse avec le bouton Analyser (F5).";
    /// <summary>Le sélecteur de résultat n'est utile que s'il y a plus d'un onglet.</summary>
    public bool HasSeveralResults => Results.Count > 1;

    /// <summary>Bandeau d'information : affiché quand il y a du texte, levé par le bouton de fermeture.</summary>
    public bool IsInfoOpen { get => Info is not null; set { if (!value) Info = null; } }

    /// <summary>Bandeau d'erreur d'action, comme le bandeau d'information ; se lève seul à l'action suivante.</summary>
    public bool IsActionErrorOpen { get => ActionError is not null; set { if (!value) ActionError = null; } }

    protected override void OnSessionStateChanged()
    {
        base.OnSessionStateChanged();
        // Both texts are computed from IsScanning, so they need an explicit notification whenever
        // the session state changes.
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
        LoadResults();
    }

    /// <summary>
    /// Recharge les onglets depuis la session. Réentrant sans coût : si les résultats n'ont
    /// pas bougé, on sort aussitôt — sans cette garde, chaque signal recréait tous les onglets
    /// et l'arbre se re-dépliait.
    /// </summary>
    private void LoadResults()
    {
        // Only a new list instance triggers a rebuild. The same instance returns here and keeps
        // the expanded rows.
        if (ReferenceEquals(_shownResults, Session.Results))
            return;
        _shownResults = Session.Results;

        Results.Clear();
        foreach (var result in Session.Results)
            Results.Add(result);
        OnPropertyChanged(nameof(HasResults));
        OnPropertyChanged(nameof(HasSeveralResults));

        // Reset in finally: an exception in the selection handler must not leave later user picks
        // ignored.
        _selectingFromCode = true;
        try
        {
            // L'onglet que l'utilisateur avait choisi survit à une relance (même disque, même racine) ;
            // sans ça, relancer ramenait toujours au premier résultat et perdait son onglet.
            SelectedResult = Results.FirstOrDefault(r => string.Equals(r.Root, _chosenRoot, StringComparison.OrdinalIgnoreCase))
                ?? Results.FirstOrDefault();
        }
        finally
        {
            _selectingFromCode = false;
        }
    }

    partial void OnSelectedResultChanged(ScanResult? value)
    {
        // Only a user pick updates the remembered root. A null selection keeps the previous one.
        if (!_selectingFromCode && value is not null)
            _chosenRoot = value.Root;

        Rows.Clear();
        Breadcrumb.Clear();
        if (value is null)
        {
            Extensions = Array.Empty<ExtensionRow>();
            Top50 = Array.Empty<FileRow>();
            TreemapNode = null;
            TreemapItems = Array.Empty<TreemapItem>();
            return;
        }

        var root = DirNodeViewModel.ForRoot(value.Tree);
        Rows.Add(root);
        // The root row sits at index 0 and starts opened, so its first level is visible.
        Expand(root, 0);

        // Floor of 1 byte avoids a division by zero when the tree is empty. With a size of 0,
        // every share is computed against 1.
        var total = Math.Max(1L, value.Tree.SizeOnDisk);
        Extensions = value.Extensions
            .OrderByDescending(e => e.SizeOnDisk)
            .Select(e => new ExtensionRow(e.Extension, e.SizeOnDisk, ByteFormat.Format(e.SizeOnDisk),
                Fr.Count(e.Count), Share(e.SizeOnDisk, total)))
            .ToList();
        Top50 = value.Top50
            .OrderByDescending(f => f.SizeOnDisk)
            .Select(f => new FileRow(f.FullPath, ByteFormat.Format(f.SizeOnDisk), ByteFormat.Format(f.LogicalSize),
                DirNodeViewModel.LogicalSizeDiffers(f.LogicalSize, f.SizeOnDisk), Fr.Date(f.LastWriteUtc)))
            .ToList();

        ShowInTreemap(value.Tree);
    }

    /// <summary>Part d'un espace dans un total, bornée pour rester lisible.</summary>
    internal static string Share(long part, long total)
    {
        // Examples: 5 of 10 000 gives 0.05 → "< 0,1 %"; 3.456 → "3,5 %"; 12.34 → "12 %". Exactly 0
        // shows "0 %".
        var percent = part * 100d / total;
        if (percent > 0 && percent < 0.1)
            return "< 0,1 %";
        return percent.ToString(percent >= 10 ? "0" : "0.#", Fr.Culture) + " %";
    }

    [RelayCommand]
    private void Toggle(DirNodeViewModel? row)
    {
        if (row is not null)
            Toggle(row, Rows.IndexOf(row));
    }

    /// <summary>
    /// Replie ou déplie une ligne connue de sa position : appelé par le code-behind du
    /// ListView, qui a déjà l'index sans passer par un balayage des lignes visibles.
    /// </summary>
    public void Toggle(DirNodeViewModel row, int index)
    {
        if (!row.HasChildren)
            return;
        if (row.IsExpanded)
            Collapse(row, index);
        else
            Expand(row, index);
    }

    public void Expand(DirNodeViewModel row, int index)
    {
        // The IsExpanded check stops a double expand from inserting the children twice.
        if (row.IsExpanded || !row.HasChildren || !IsAt(row, ref index))
            return;
        row.IsExpanded = true;
        // Les enfants préparés avec leur ligne s'insèrent d'un seul lot : un seul passage
        // dans le ListView, quelle que soit leur taille.
        Rows.InsertRange(index + 1, row.Children);
    }

    public void Collapse(DirNodeViewModel row, int index)
    {
        if (!row.IsExpanded || !IsAt(row, ref index))
            return;
        row.IsExpanded = false;

        // Descendants are the contiguous rows after this one with a deeper Level. The scan stops
        // at the first row at the same or a shallower level. Example: row at 3, deeper rows 4–6,
        // row 7 at the same level → removes 7 − 3 − 1 = 3 rows.
        var nested = index + 1;
        while (nested < Rows.Count && Rows[nested].Level > row.Level)
        {
            // Without this reset, a re-expanded child would report itself expanded with no rows
            // under it, and Expand would then refuse it.
            Rows[nested].IsExpanded = false;
            nested++;
        }
        Rows.RemoveRange(index + 1, nested - index - 1);
    }

    /// <summary>
    /// L'index est un indice du code-behind : l'arbre peut avoir bougé entre le clic et l'appel,
    /// on retombe alors sur la position réelle de la ligne.
    /// </summary>
    private bool IsAt(DirNodeViewModel row, ref int index)
    {
        // A stale index, out of range or pointing at another row, falls back to a linear search. A
        // row that is gone yields -1 and false.
        if (index < 0 || index >= Rows.Count || !ReferenceEquals(Rows[index], row))
            index = Rows.IndexOf(row);
        return index >= 0;
    }

    /// <summary>
    /// Descend dans la carte jusqu'au nœud cliqué, s'il a de quoi la remplir : un nœud
    /// dont aucun enfant n'a de taille donnerait une carte vide, on reste alors où l'on est.
    /// </summary>
    [RelayCommand]
    private void Descend(DirNode? node)
    {
        if (node is null || !TreemapItem.ChildrenOf(node).Any(i => i.Size > 0))
            return;
        ShowInTreemap(node);
    }

    [RelayCommand]
    private void Climb()
    {
        // At the disk root Parent is null, so climbing stops there.
        var parent = TreemapNode?.Parent;
        if (parent is not null && SelectedResult is not null)
            ShowInTreemap(parent);
    }

    [RelayCommand]
    private void NavigateTo(DirNode? node)
    {
        if (node is not null)
            ShowInTreemap(node);
    }

    private void ShowInTreemap(DirNode node)
    {
        TreemapNode = node;
        TreemapItems = TreemapItem.ChildrenOf(node);

        Breadcrumb.Clear();
        // Walking up and inserting at 0 makes the trail read from the disk down to the node, e.g.
        // [C:, Users, Docs].
        for (var crumb = node; crumb is not null; crumb = crumb.Parent)
            Breadcrumb.Insert(0, crumb);
    }

    [RelayCommand]
    private void OpenInExplorer(string? path) => RunAction(path, p => _shell.OpenInExplorer(p),
        "Impossible d'ouvrir l'Explorateur Windows.");

    [RelayCommand]
    private void CopyPath(string? path) => RunAction(path, p => _shell.CopyPath(p),
        "Impossible de copier le chemin : le presse-papiers est occupé. Réessaie dans un instant.");

    [RelayCommand]
    private async Task AddExclusion(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        // Both banners are cleared as the new action starts, so only its own outcome shows.
        ActionError = null;
        Info = null;
        // Checked before touching the settings store, so a root never reaches it.
        if (IsDriveRoot(path))
        {
            // Filet de sûreté : un disque entier n'est jamais exclu, depuis l'Explorateur non plus.
            ActionError = RootExclusionRefused;
            return;
        }
        try
        {
            // The write runs off the calling thread. Any exception maps to the single message
            // below.
            await Task.Run(() => _settings.AddExclusion(path));
            Info = ExclusionAdded;
        }
        catch (Exception)
        {
            ActionError = "Impossible d'ajouter aux exclusions : la base locale n'est pas accessible. " +
                          "Relance Lanvaria puis réessaie.";
        }
    }

    /// <summary>Un disque entier ne peut pas être exclu d'une analyse qui le mesure.</summary>
    public const string RootExclusionRefused = "Un disque entier ne peut pas être exclu";

    /// <summary>
    /// Le chemin désigne la racine du disque (<c>C:</c>, <c>C:\</c>) et rien d'autre.
    /// Conscient des deux séparateurs : un chemin écrit avec des <c>/</c> est reconnu aussi.
    /// </summary>
    internal static bool IsDriveRoot(string path)
    {
        // Examples: "C:\" → "C:" equals root "C:" → true; "c:/" → true; "C:\Users" → false. "\"
        // trims to empty, so the length test rejects it even though its root trims to empty too.
        var trimmed = path.Trim().TrimEnd('\\', '/');
        var root = (Path.GetPathRoot(path.Trim()) ?? "").TrimEnd('\\', '/');
        return trimmed.Length > 0 && string.Equals(trimmed, root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Le disque peut disparaître entre l'analyse et le clic (carte ôtée, dossier supprimé),
    /// et le presse-papiers flanche quand une autre appli le tient ouvert : l'action s'annonce
    /// alors en échec au lieu de ne rien faire en silence.
    /// </summary>
    private void RunAction(string? path, Action<string> action, string failure)
    {
        // A null or empty path does nothing and shows no banner.
        if (string.IsNullOrEmpty(path))
            return;
        // A previous error is cleared first, so a success leaves no stale error banner.
        ActionError = null;
        try
        {
            action(path);
        }
        catch (Exception)
        {
            ActionError = failure;
        }
    }
}
