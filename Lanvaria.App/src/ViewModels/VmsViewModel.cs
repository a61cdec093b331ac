using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.ViewModels;

/// <summary>Une image disque de machine virtuelle trouvée par l'analyse des disques.</summary>
public sealed record VmDiskRow(string FullPath, long Size, DateTime LastWriteUtc)
{
    public string Name => Path.GetFileName(FullPath);
    public string Folder => Path.GetDirectoryName(FullPath) ?? "";
    /// <summary>Le format, d'après l'extension (VHDX, VMDK, VDI…).</summary>
    public string Format => Path.GetExtension(FullPath).TrimStart('.').ToUpperInvariant();
    public string SizeText => ByteFormat.Format(Size);
    public string ModifiedText => Fr.Date(LastWriteUtc);

    public override string ToString() => Name + ", " + SizeText;
}

/// <summary>
/// Machines virtuelles : les images disque (Hyper-V et WSL, VMware, VirtualBox, QEMU, Parallels)
/// relevées dans les résultats de la dernière analyse des disques, sans nouvelle lecture du disque.
/// La page ne lance rien d'elle-même : la liste suit la session.
/// </summary>
public sealed partial class VmsViewModel : ScanAwareViewModel
{
    /// <summary>Les extensions des images disque de machines virtuelles.</summary>
    public static readonly IReadOnlySet<string> DiskImageExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".vhd", ".vhdx", ".avhd", ".avhdx", ".vmdk", ".vdi", ".qcow", ".qcow2", ".hdd",
    };

    private readonly IShellActions _shell;
    private IReadOnlyList<ScanResult>? _shownResults;
    private Task _refresh = Task.CompletedTask;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyTitle), nameof(ShowEmptyState))]
    private bool _isSearching;

    /// <summary>Une action qui n'a pas pu se faire (dossier disparu, Explorateur refusé).</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsActionErrorOpen))]
    private string? _actionError;

    public VmsViewModel(ScanSession session, IShellActions shell, IUiDispatcher ui) : base(session, ui)
    {
        _shell = shell;
        // Fills the list from results already in the session.
        _refresh = RefreshAsync();
    }

    public ObservableCollection<VmDiskRow> Disks { get; } = [];

    public long TotalBytes => Saturating.Sum(Disks.Select(d => d.Size));
    public string TotalText => ByteFormat.Format(TotalBytes);
    public string SummaryText => Disks.Count switch
    {
        0 => "",
        1 => "1 image disque · " + TotalText,
        _ => $"{Fr.Count(Disks.Count)} images disque · {TotalText}",
    };

    public bool HasDisks => Disks.Count > 0;
    public bool HasScan => Session.Results.Count > 0;
    public bool ShowEmptyState => !HasDisks && !IsSearching;

    public string EmptyTitle => IsScanning || IsSearching ? "Analyse en cours…"
        : !HasScan ? "Aucune analyse pour l'instant"
        : "Aucune machine virtuelle trouvée";

    public string EmptyHint => IsScanning
        ? "Les images disque s'afficheront ici dès que chaque disque sera terminé."
        : !HasScan ? "Lance une analyse avec le bouton Analyser (F5)."
        : "Aucun fichier .vhdx, .vmdk, .vdi ou .qcow2 sur les disques analysés.";

    public bool IsActionErrorOpen { get => ActionError is not null; set { if (!value) ActionError = null; } }

    protected override void OnSessionStateChanged()
    {
        base.OnSessionStateChanged();
        _refresh = RefreshAsync();
        OnPropertyChanged(nameof(HasScan));
        OnPropertyChanged(nameof(EmptyTitle));
        OnPropertyChanged(nameof(EmptyHint));
    }

    /// <summary>
    /// « Tout analyser » : relit la liste depuis l'analyse des disques, qui a tourné avant.
    /// Sans analyse des disques il n'y a rien à lire.
    /// </summary>
    public async Task<PageAnalysisOutcome> AnalyzeForAllAsync()
    {
        if (Session.IsScanning || !HasScan)
            return PageAnalysisOutcome.Unavailable;
        try
        {
            _refresh = RefreshAsync();
            await _refresh;
        }
        catch (Exception)
        {
            return PageAnalysisOutcome.Failed;
        }

        return PageAnalysisOutcome.Done;
    }

    /// <summary>Relit la liste quand les résultats de la session ont changé (comparés par référence).</summary>
    private Task RefreshAsync()
    {
        var results = Session.Results;
        if (ReferenceEquals(results, _shownResults))
            return _refresh;
        _shownResults = results;
        return LoadAsync(results);
    }

    private async Task LoadAsync(IReadOnlyList<ScanResult> results)
    {
        IsSearching = true;
        try
        {
            // The whole tree is walked off the UI thread: a full disk holds many folders.
            var found = await Task.Run(() => Find(results));
            // A newer set of results replaced this one during the walk: its own load fills the list.
            if (!ReferenceEquals(results, _shownResults))
                return;
            Disks.Clear();
            foreach (var disk in found)
                Disks.Add(disk);
            OnPropertyChanged(nameof(HasDisks));
            OnPropertyChanged(nameof(TotalBytes));
            OnPropertyChanged(nameof(TotalText));
            OnPropertyChanged(nameof(SummaryText));
        }
        finally
        {
            if (ReferenceEquals(results, _shownResults))
                IsSearching = false;
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    /// <summary>Les images disque de toutes les racines, les plus grosses d'abord.</summary>
    public static IReadOnlyList<VmDiskRow> Find(IReadOnlyList<ScanResult> results) =>
        results
            .SelectMany(r => r.EnumerateBigFiles())
            .Where(f => DiskImageExtensions.Contains(Path.GetExtension(f.FullPath)))
            .Select(f => new VmDiskRow(f.FullPath, f.SizeOnDisk, f.LastWriteUtc))
            .OrderByDescending(d => d.Size)
            .ToList();

    /// <summary>Ouvre le dossier de l'image dans l'Explorateur, le fichier sélectionné.</summary>
    [RelayCommand]
    private void OpenFolder(VmDiskRow? row)
    {
        if (row is null)
            return;
        ActionError = null;
        try
        {
            _shell.OpenInExplorer(row.FullPath);
        }
        catch (Exception)
        {
            ActionError = "L'Explorateur n'a pas pu s'ouvrir sur ce fichier. Il a peut-être été déplacé : relance l'analyse.";
        }
    }
}
