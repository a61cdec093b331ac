using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Une part de l'espace récupérable du tableau de bord : ses octets, le niveau de risque de la
/// ligne où ils comptent, et un complément facultatif (« dont … »).
/// </summary>
public interface IRecoverableSource
{
    RiskLevel Risk { get; }

    string? Hint { get; }

    long Bytes { get; }

    /// <summary>Levé quand <see cref="Bytes"/> a pu changer ; peut venir d'un autre thread.</summary>
    event EventHandler? Changed;
}

/// <summary>
/// Une source dont la mesure n'est connue qu'après sa propre analyse : tant qu'elle ne l'est pas,
/// ses zéro octets ne comptent pas comme une mesure.
/// </summary>
public interface IMeasuredSource
{
    bool IsMeasured { get; }
}
