using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Modal de confirmation de désinstallation d'un jeu : Lanvaria ne supprime rien
/// lui-même, le texte le dit. Le nom du jeu figure dans le titre, et le libellé
/// du bouton change quand d'autres éléments dépendent du jeu.
/// </summary>
public sealed partial class GameUninstallConfirmViewModel : ObservableObject
{
    public const string ConfirmText = "Désinstaller via le launcher";
    public const string ConfirmAnywayText = "Désinstaller quand même";
    public const string NothingDeletedText =
        "Lanvaria ne supprime aucun fichier lui-même : c'est le launcher ou le " +
        "désinstalleur du jeu qui s'en charge.";

    public GameUninstallConfirmViewModel(
        string gameName,
        string launcherText,
        string sizeText,
        string folder,
        string whatHappens,
        IReadOnlyList<string> dependencies,
        string? dependencyNote)
    {
        GameName = gameName;
        LauncherText = launcherText;
        SizeText = sizeText;
        Folder = folder;
        WhatHappens = whatHappens;
        Dependencies = dependencies;
        DependencyNote = dependencyNote;
    }

    // Demande la fermeture au détenteur, avec le geste choisi.
    public event EventHandler<bool>? CloseRequested;

    public string GameName { get; }

    /// <summary>Nom du launcher en clair.</summary>
    public string LauncherText { get; }

    public string SizeText { get; }

    /// <summary>
    /// Dossier d'installation, vide quand il est inconnu : la fiche masque
    /// alors cette ligne-là.
    /// </summary>
    public string Folder { get; }

    /// <summary>
    /// Folder must not be null, since its Length is read without a check.
    /// </summary>
    public bool HasFolder => Folder.Length > 0;

    /// <summary>Ce qui se passe chez le launcher, phrase complète.</summary>
    public string WhatHappens { get; }

    public string Title => $"Désinstaller {GameName} ?";

    /// <summary>
    /// A size text of exactly "-" drops the size and shows only the launcher text. Any other value
    /// is joined with " · ".
    /// </summary>
    public string DetailsText => SizeText == "-"
        ? LauncherText
        : $"{LauncherText} · {SizeText}";

    public IReadOnlyList<string> Dependencies { get; }

    public bool HasDependencies => Dependencies.Count > 0;

    public string? DependencyNote { get; }

    /// <summary>
    /// Only null hides the note. An empty string still counts as present.
    /// </summary>
    public bool HasDependencyNote => DependencyNote is not null;

    /// <summary>
    /// Any listed dependency switches the button to the "anyway" wording. An empty list keeps the
    /// plain label.
    /// </summary>
    public string ConfirmLabel =>
        HasDependencies ? ConfirmAnywayText : ConfirmText;

    /// <summary>True uniquement pour le geste Confirmer.</summary>
    public bool IsConfirmed { get; private set; }

    [RelayCommand]
    private void Confirm()
    {
        // Set before CloseRequested fires, so a holder reading IsConfirmed inside its handler sees
        // the chosen gesture.
        IsConfirmed = true;
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Reset explicitly, so a Confirm followed by a Cancel ends unconfirmed.
        IsConfirmed = false;
        CloseRequested?.Invoke(this, false);
    }
}
