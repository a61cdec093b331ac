namespace Lanvaria.App.ViewModels;

/// <summary>Ordre de la liste des jeux.</summary>
public enum GameSort
{
    /// <summary>Le plus gros d'abord.</summary>
    Size,

    Name,

    /// <summary>Le plus ancien lancement d'abord ; les jeux sans date en dernier.</summary>
    LastPlayed,
}
