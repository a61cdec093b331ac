namespace Lanvaria.Core.Drives;

/// <summary>
/// Un disque fixe tel que le tableau de bord le montre : racine (« C:\ »), nom de volume,
/// type de support, capacité et place libre en octets, état de santé.
/// </summary>
/// <param name="Kind">« SSD », « HDD » ou « Inconnu » quand le support n'a pas pu être lu.</param>
/// <param name="Health">Le libellé de santé (« Bon », « Avertissement », « Défaillant ») ; vide quand
/// <paramref name="HealthKnown"/> est faux.</param>
public sealed record DriveCard(
    string Root,
    string? Label,
    string Kind,
    long Total,
    long Free,
    string Health,
    bool HealthKnown);

/// <summary>L'état de santé d'un disque, rangé par catégorie.</summary>
public enum HealthState { Unknown, Normal, Warning, Failing }
