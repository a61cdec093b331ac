using Lanvaria.Core.Games;

namespace Lanvaria.App.Services;

/// <summary>La bibliothèque de jeux de la machine, partagée entre les pages.</summary>
public interface IGameLibraryService
{
    /// <summary>Le dernier résultat lu avec succès, null avant le premier.</summary>
    GameLibraryResult? Current { get; }

    /// <summary>Levé après chaque lecture réussie, éventuellement hors du fil d'interface.</summary>
    event EventHandler? Changed;

    /// <summary>Le chargement en cours ou le dernier réussi ; <paramref name="refresh"/> relit les launchers.</summary>
    Task<GameLibraryResult> GetAsync(bool refresh, CancellationToken ct);
}
