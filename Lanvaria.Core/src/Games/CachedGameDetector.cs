using System.Threading;

namespace Lanvaria.Core.Games;

/// <summary>
/// Décorateur de <see cref="IGameDetector" /> qui n'exécute la détection du
/// launcher qu'une seule fois et rejoue ensuite le même résultat.
/// </summary>
public sealed class CachedGameDetector(IGameDetector inner) : IGameDetector
{
    /// <summary>
    /// ExecutionAndPublication makes concurrent callers wait for one run. An exception from
    /// inner.Detect is cached and rethrown on every call.
    /// </summary>
    private readonly Lazy<GameDetectionResult> _result =
        new(inner.Detect, LazyThreadSafetyMode.ExecutionAndPublication);

    public Launcher Launcher => inner.Launcher;

    /// <summary>
    /// Détecte une seule fois (appels concurrents compris) et renvoie le résultat mis en cache.
    /// </summary>
    public GameDetectionResult Detect() => _result.Value;
}
