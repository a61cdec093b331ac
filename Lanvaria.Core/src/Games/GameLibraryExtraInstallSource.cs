using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// <summary>
/// Source d'installations externes dérivée de la bibliothèque de jeux : chaque
/// dossier de jeu (principal et additionnels) devient une installation nommée.
/// </summary>
public sealed class GameLibraryExtraInstallSource : IExtraInstallSource
{
    private readonly Func<Task<GameLibraryResult>> _load;

    /// <summary>Source lisant la bibliothèque fournie.</summary>
    public GameLibraryExtraInstallSource(GameLibrary library)
        : this(() => library.GetAllAsync())
    {
        // The lambda runs only in Read, so this check still rejects null at construction.
        ArgumentNullException.ThrowIfNull(library);
    }

    /// <summary>Source lisant le résultat produit par la fonction fournie.</summary>
    public GameLibraryExtraInstallSource(Func<Task<GameLibraryResult>> load)
    {
        _load = load ?? throw new ArgumentNullException(nameof(load));
    }

    /// <summary>
    /// Charge la bibliothèque sur le thread pool et attend le résultat ; en cas
    /// d'échec, renvoie un résultat vide et incomplet avec un avertissement.
    /// </summary>
    public ExtraInstallResult Read()
    {
        try
        {
            // Task.Run keeps the blocking wait off any captured synchronization context. No
            // cancellation token is passed.
            var library = Task.Run(_load).GetAwaiter().GetResult();
            var installs = new List<NamedInstall>();
            foreach (var game in library.Games)
            {
                // The label is the enum name, not LauncherLabel.
                var label = game.Launcher.ToString();
                // A blank main path becomes null, but the entry is still added so the game is
                // listed.
                installs.Add(new NamedInstall(game.Name, null, string.IsNullOrWhiteSpace(game.InstallPath) ? null : game.InstallPath, label));
                foreach (var additional in game.AdditionalInstallPaths ?? [])
                    if (!string.IsNullOrWhiteSpace(additional))
                        installs.Add(new NamedInstall(game.Name, null, additional, label));
            }
            return new ExtraInstallResult(
                installs,
                library.Complete,
                library.Warnings)
            {
                Notes = library.Notes
            };
        }
        catch (Exception)
        {
            // Any failure, cancellation included, yields no installs and marks the result
            // incomplete.
            return new ExtraInstallResult([], false,
            [
                "Les jeux des launchers n'ont pas pu être lus : un jeu installé a pu être manqué.",
            ]);
        }
    }
}
