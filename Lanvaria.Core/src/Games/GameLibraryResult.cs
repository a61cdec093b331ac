namespace Lanvaria.Core.Games;

/// <summary>
/// Résultat de la bibliothèque de jeux : un jeu par dossier, trié, avec le résultat de chaque
/// launcher, les avertissements et les notes cumulés.
/// </summary>
/// <param name="Games">Jeux gardés après fusion des dossiers communs.</param>
/// <param name="Complete">false si un launcher n'a pas pu être lu en entier.</param>
/// <param name="PerLauncher">Résultat fusionné de chaque launcher.</param>
/// <param name="Warnings">Avertissements sans doublons, dans l'ordre de priorité des launchers.</param>
/// <param name="Notes">Notes sans doublons destinées à l'utilisateur.</param>
public sealed record GameLibraryResult(
    IReadOnlyList<InstalledGame> Games,
    bool Complete,
    IReadOnlyDictionary<Launcher, GameDetectionResult> PerLauncher,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> Notes);
