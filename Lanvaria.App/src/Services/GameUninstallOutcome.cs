using Lanvaria.Core.Games;

namespace Lanvaria.App.Services;

/// <summary>La suite retenue pour une désinstallation, affichée telle quelle.</summary>
public enum GameUninstallRoute
{
    /// <summary>
    /// Comes with an Error when even opening Settings failed. Started is then false.
    /// </summary>
    None,
    Uri,
    Epic,
    Executable,
    Settings,
}

/// <summary>
/// Le résultat d'une tentative de désinstallation : la suite retenue, ce qui a
/// effectivement été ouvert et — le cas échéant — pourquoi a-t-on dû passer par
/// les paramètres Windows à la place. <see cref="Error"/> renseigné signifie que
/// même cette ouverture de repli a échoué (Principle 9, jamais de faux succès).
/// </summary>
public sealed record GameUninstallOutcome(
    GameUninstallRoute Route,
    string Target,
    string? FallbackReason,
    string? Error)
{
    /// <summary>Vrai si quelque chose a bien été ouvert/lancé.</summary>
    public bool Started => Error is null && Route != GameUninstallRoute.None;
}
