namespace Lanvaria.App.Services;

/// <summary>Fenêtre de choix d'un dossier.</summary>
public interface IFolderPicker
{
    /// <summary>Le dossier choisi en chemin complet, ou null quand la fenêtre est fermée sans choix.</summary>
    string? PickFolder(string title);
}
