namespace Lanvaria.Core.History;

/// <summary>
/// Palier de confiance d'un reste, tiré de son score : élevée à 70 et plus, à vérifier de 40 à
/// 69, douteuse en dessous.
/// </summary>
public enum ConfidenceLevel
{
    High,
    ToCheck,
    Doubtful,
}
