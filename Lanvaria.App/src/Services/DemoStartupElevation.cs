using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>
/// Version démonstration de l'élévation des éléments machine. Reproduit ce que
/// la boucle élevée ferait — rejouer l'opération sur les tiroirs fictifs — sans
/// ouvrir de processus ni demander de consentement.
/// </summary>
public sealed class DemoStartupElevation : IStartupElevation
{
    private readonly InMemoryRegistry _registry;
    private readonly IStartupFiles _files;

    public DemoStartupElevation(InMemoryRegistry registry, IStartupFiles files)
    {
        _registry = registry;
        _files = files;
    }

    /// <summary>
    /// Rejoue l'opération sur les tiroirs fictifs et rend le même jugement que
    /// la boucle élevée.
    /// </summary>
    public Task<StartupElevationResult> SetAsync(StartupEntry entry, bool enabled, CancellationToken ct)
    {
        // Only ArgumentException becomes a Failed result. SetAsync is not async, so any other
        // exception is thrown directly to the caller rather than returned as a faulted task.
        try
        {
            // The request is built and replayed on the in-memory drawers. No process is started
            // and no consent is asked, yet the verdict has the same shape the elevated loop
            // returns.
            var outcome = StartupElevatedToggle.Execute(
                StartupToggleRequest.ToPayload(entry, enabled),
                _registry, // InMemoryRegistry est à la fois lecteur et écriture.
                _files,
                _registry);
            // Ok carries the change with no message. Failed carries the reason with no change.
            return Task.FromResult(outcome.IsOk
                ? new StartupElevationResult(StartupElevationOutcome.Ok, null, outcome.Change)
                : new StartupElevationResult(StartupElevationOutcome.Failed, outcome.Reason, null));
        }
        catch (ArgumentException ex)
        {
            // Requête mal formée : un cas attendu sur un tiroir aussi, pas une
            // exception.
            return Task.FromResult(new StartupElevationResult(StartupElevationOutcome.Failed, ex.Message, null));
        }
    }
}
