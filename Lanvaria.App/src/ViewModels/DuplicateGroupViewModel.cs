using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Un groupe de fichiers identiques, repliable au clavier.
/// </summary>
public sealed partial class DuplicateGroupViewModel : ObservableObject
{
    public const string KeepOneMessage = "Garde au moins un exemplaire : Lanvaria n'en supprime jamais tous les exemplaires.";
    public const string NotIdenticalText = "N'est plus identique : ce groupe a changé depuis la recherche, relance-la avant de supprimer.";

    private readonly Action _toggled;

    public DuplicateGroupViewModel(long size, Action toggled)
    {
        Size = size;
        _toggled = toggled;
    }

    /// <summary>
    /// Filled after construction. Title and Count read the list live, so an empty group has an
    /// empty title and a count of 0.
    /// </summary>
    public List<DuplicateCopyViewModel> Copies { get; } = [];

    public long Size { get; }
    /// <summary>
    /// Count drives Wasted. Three copies of 10 MB give 20 MB recoverable; 0 or 1 copy gives 0.
    /// </summary>
    public int Count => Copies.Count;

    /// <summary>N-1 copies identiques pour un seul original : ce qu'une suppression libère vraiment.</summary>
    public long Wasted => Size * Math.Max(0, Count - 1);

    /// <summary>Le nom de la première copie.</summary>
    public string Title => Copies.Count > 0 ? Copies[0].Name : "";

    public string HeaderText => Fr.Count(Count) + " × " + ByteFormat.Format(Size);
    public string WastedText => ByteFormat.Format(Wasted) + " récupérables";

    /// <summary>L'état se dit aussi dans l'en-tête, pas seulement dans la flèche.</summary>
    public string HeaderName => Title + ", " + HeaderText + ", " + WastedText + (IsExpanded ? ", déplié" : ", replié");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderName))]
    private bool _isExpanded = true;

    /// <summary>Message rappelé quand le fichier n'est pas proposé à la suppression.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;

    public bool HasMessage => Message != null;

    [RelayCommand]
    private void Toggle()
    {
        IsExpanded = !IsExpanded;
        // The callback runs after the flip, so the owner already sees the new IsExpanded.
        _toggled();
    }

    // Sans cette surcharge, .NET donne le nom du type.
    public override string ToString() => HeaderName;

    /// <summary>
    /// Groupe devenu non sélectionnable à l'envoi : il reste visible pour ne pas effacer les
    /// résultats, mais ne peut plus porter d'envoi.
    /// </summary>
    [ObservableProperty]
    private bool _notIdentical;

    partial void OnNotIdenticalChanged(bool value)
    {
        // Every copy's CanSelect reads NotIdentical, and its tick comes from the owner, so both
        // are refreshed on each copy.
        foreach (var copy in Copies)
        {
            copy.RefreshSelection();
            copy.NotifyCanSelect();
        }
    }
}
