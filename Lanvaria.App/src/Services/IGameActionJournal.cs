namespace Lanvaria.App.Services;

/// <summary>Inscrit une tentative de désinstallation de jeu dans l'historique.</summary>
public interface IGameActionJournal
{
    void Record(GameActionEntry entry);
}
