/*
 * Asks an elevated runner to switch a startup entry on or off, and turns its reply into an outcome
 * the confirmation dialog can show. A thrown cancellation reads as Unknown and any other throw as
 * Failed. A returned result maps to Ok with its change on success, and otherwise by its exact
 * error text.
 */
using Lanvaria.App.Elevation;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>One elevation attempt, with the vocabulary the confirmation dialog needs.</summary>
public sealed record StartupElevationResult(StartupElevationOutcome Outcome, string? Message,
    StartupChange? Change = null);

/// <summary>Production boundary for the elevated toggle: runs the elevated startup
/// toggle and translates its answer.</summary>
public sealed class LauncherStartupElevation : IStartupElevation
{
    private readonly IElevatedStartupRunner _launcher;

    public LauncherStartupElevation(IElevatedStartupRunner launcher) => _launcher = launcher;

    public async Task<StartupElevationResult> SetAsync(StartupEntry entry, bool enabled, CancellationToken ct)
    {
        ElevatedResult result;
        try
        {
            result = await _launcher.RunStartupToggleAsync(entry, enabled, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves it open whether the toggle was applied, hence Unknown rather
            // than Failed.
            return new StartupElevationResult(StartupElevationOutcome.Unknown,
                "Résultat inconnu : le mode administrateur n'a pas confirmé la modification du démarrage.");
        }
        catch (Exception)
        {
            return new StartupElevationResult(StartupElevationOutcome.Failed,
                "Le mode administrateur n'a pas pu démarrer.");
        }
        if (result.Ok)
            return new StartupElevationResult(StartupElevationOutcome.Ok, null, result.StartupChange);
        // Error texts are matched verbatim: "Élévation refusée" becomes Declined, the two listed
        // texts become Unknown, and any other text becomes Failed.
        return result.Error switch
        {
            "Élévation refusée" => new StartupElevationResult(StartupElevationOutcome.Declined, result.Error),
            "Résultat inconnu : le mode administrateur n'a pas confirmé la modification du démarrage."
                or "Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport."
                => new StartupElevationResult(StartupElevationOutcome.Unknown, result.Error),
            _ => new StartupElevationResult(StartupElevationOutcome.Failed, result.Error)
        };
    }
}
