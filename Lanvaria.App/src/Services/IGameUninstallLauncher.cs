using Lanvaria.Core.Games;

namespace Lanvaria.App.Services;

/// <summary>Ouvre la voie officielle de désinstallation d'un jeu.</summary>
public interface IGameUninstallLauncher
{
    /// <summary>Ce qui sera ouvert, en une phrase, affiché avant la confirmation.</summary>
    string Describe(UninstallAction? action, Launcher? launcher);

    /// <summary>Ouvre le désinstalleur, le launcher ou Applications installées.</summary>
    GameUninstallOutcome Launch(UninstallAction action);
}
