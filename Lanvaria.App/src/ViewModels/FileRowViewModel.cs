using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Ligne commune à tout ce qui se coche : une copie dupliquée, une archive
/// ou un installeur.
/// </summary>
public abstract partial class FileRowViewModel : ObservableObject
{
    /// <summary>Jamais proposé à la suppression.</summary>
    public const string ProtectedBadge = "protégé, à supprimer toi-même";

    private readonly DuplicatesViewModel _owner;

    protected FileRowViewModel(DuplicatesViewModel owner, string path, long size, string? protection)
    {
        _owner = owner;
        Path = path;
        Size = size;
        Protection = protection;
        // The global:: qualifier is needed because the Path property hides System.IO.Path inside
        // this class.
        Name = global::System.IO.Path.GetFileName(path);
        Folder = global::System.IO.Path.GetDirectoryName(path) ?? "";
    }

    public string Path { get; }
    public string Name { get; }
    public string Folder { get; }
    public long Size { get; }
    public string SizeText => ByteFormat.Format(Size);

    public string? Protection { get; }
    public bool IsProtected => Protection != null;
    public virtual bool CanSelect => !IsProtected;

    /// <summary>Rappel du motif quand le fichier est protégé.</summary>
    public string ProtectedText => Protection == null ? "" : ProtectedBadge + " (" + Protection + ")";

    /// <summary>La case est un lien direct vers le modèle : la décocher la retire de l'envoi.</summary>
    public bool IsSelected
    {
        // The tick lives in the owner, not the row. A change made elsewhere only shows here after
        // RefreshSelection.
        get => _owner.IsTicked(this);
        set => _owner.SetTicked(this, value);
    }

    public string CheckboxName => "Mettre à la corbeille : " + Name;

    /// <summary>Rafraîchit la liaison quand une case est recochée ailleurs (« pour tous »).</summary>
    public void RefreshSelection() => OnPropertyChanged(nameof(IsSelected));

    // Ouvre l'emplacement du fichier dans l'Explorateur.
    [RelayCommand]
    private void OpenFolder() => _owner.OpenInExplorer(Path);

    // Coche ou décoche la ligne quand elle est sélectionnable.
    [RelayCommand]
    private void Toggle()
    {
        // The setter forwards any value to the owner, so this command checks CanSelect itself.
        // Subclasses add group changes and incomplete sets to that rule.
        if (CanSelect)
            IsSelected = !IsSelected;
    }

    /// <summary>
    /// CanSelect is computed and raises no change of its own. Subclasses call this whenever an
    /// input to it changes.
    /// </summary>
    internal void NotifyCanSelect() => OnPropertyChanged(nameof(CanSelect));

    // Sans cette surcharge, .NET donne le nom du type.
    public override string ToString() => this switch
    {
        DuplicateCopyViewModel copy => copy.AccessibleName,
        ArchiveRowViewModel archive => archive.AccessibleName,
        InstallerRowViewModel installer => installer.AccessibleName,
        _ => Name,
    };
}

/// <summary>Une copie d'un groupe de doublons.</summary>
public sealed class DuplicateCopyViewModel : FileRowViewModel
{
    public DuplicateCopyViewModel(
        DuplicatesViewModel owner, DuplicateGroupViewModel group, string path, long size, DateTime lastWriteUtc, string? protection)
        : base(owner, path, size, protection)
    {
        Group = group;
        LastWriteUtc = lastWriteUtc;
    }

    public DuplicateGroupViewModel Group { get; }
    public DateTime LastWriteUtc { get; }

    /// <summary>
    /// A default timestamp means the date is unknown, and it shows as empty text.
    /// </summary>
    public string ModifiedText => LastWriteUtc == default ? "" : "Modifié le " + Fr.Date(LastWriteUtc);

    /// <summary>
    /// A copy in a group that changed since the search can never be ticked, even when it is not
    /// protected.
    /// </summary>
    public override bool CanSelect => base.CanSelect && !Group.NotIdentical;

    public string AccessibleName => Name + ", " + Folder + ", " + ModifiedText
        + (IsProtected ? ", " + ProtectedBadge : "");
}
