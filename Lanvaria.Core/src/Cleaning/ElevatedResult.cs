using Lanvaria.Core.Startup;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Réponse du processus élevé, écrite dans result.json : succès, message d'échec et rapport
/// de nettoyage.
/// </summary>
/// <param name="Ok">Vrai si l'opération a été exécutée.</param>
/// <param name="Error">Pourquoi elle ne l'a pas été, sinon <c>null</c>.</param>
/// <param name="Report">Le rapport d'un nettoyage, sinon <c>null</c>.</param>
public sealed record ElevatedResult(bool Ok, string? Error, CleanReport? Report)
{
    /// <summary>Le type de la requête à laquelle ce résultat répond (« clean », « startup-toggle »).</summary>
    public string? Kind { get; init; }

    /// <summary>Le changement appliqué par une bascule de démarrage.</summary>
    public StartupChange? StartupChange { get; init; }
}
