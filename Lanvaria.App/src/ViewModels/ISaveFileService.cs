namespace Lanvaria.App.ViewModels;

/// <summary>Demande où enregistrer un export.</summary>
public interface ISaveFileService
{
    /// <summary>Le chemin complet choisi, ou null quand la fenêtre est fermée sans choix.</summary>
    string? AskCsvPath(string defaultFileName);
}
