using Lanvaria.Core.Cleaning;

namespace Lanvaria.App.Services;

/// <summary>
/// Nettoyage des règles en mode administrateur, dans un processus élevé.
/// </summary>
public interface IElevatedCleanRunner
{
    /// <summary>Lance le nettoyage élevé et rend son résultat.</summary>
    Task<ElevatedResult> RunCleanAsync(CleanRequest request, string title, long estimatedBytes, CancellationToken ct);

    /// <summary>La sortie attendue du processus élevé lancé en dernier, ou null.</summary>
    Task? PendingExit { get; }
}
