namespace Lanvaria.Core.Checkup;

/// <summary>
/// Verdict d'un contrôle : état, constat court (Status), ce que cela change pour le joueur
/// (Impact) et la marche à suivre (HowToFix). La page des Paramètres à ouvrir reste côté App.
/// </summary>
public sealed record CheckResult(
    string Id,
    string Title,
    CheckState State,
    string Status,
    string Impact,
    string HowToFix);
