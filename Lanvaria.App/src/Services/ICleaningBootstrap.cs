namespace Lanvaria.App.Services;

/// <summary>
/// Installe ce qui fait fonctionner le nettoyage : règles, garde des chemins, scan et exécuteur.
/// <see cref="CleaningSession"/> l'appelle une fois, hors du fil de l'interface.
/// </summary>
public interface ICleaningBootstrap
{
    /// <summary>Les règles et les services du nettoyage, avec leurs erreurs de chargement.</summary>
    CleaningSetup Load();
}
