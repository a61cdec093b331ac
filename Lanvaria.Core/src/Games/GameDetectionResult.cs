namespace Lanvaria.Core.Games;

/// <summary>
/// Résultat d'une détection de jeux pour un launcher.
/// </summary>
/// <param name="Games">Jeux trouvés (vide si aucun ou si le launcher est absent).</param>
/// <param name="Complete">false si la détection n'a pas pu aboutir entièrement.</param>
/// <param name="Warnings">Avertissements de la détection.</param>
/// <param name="Notes">Notes destinées à l'utilisateur.</param>
public sealed record GameDetectionResult(
    IReadOnlyList<InstalledGame> Games,
    bool Complete,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Notes
)
{
    /// <summary>
    /// Résultat vide, complet, sans avertissements ni notes.
    /// </summary>
    public static GameDetectionResult Empty { get; } = new(
        [],
        true,
        [],
        []);
}
