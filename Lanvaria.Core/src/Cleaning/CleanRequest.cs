namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Charge d'un nettoyage élevé : les règles intégrées demandées et les chemins retenus parmi
/// leurs cibles. Le processus élevé ne nettoie un chemin que si l'une de ces règles le produit
/// à nouveau chez lui.
/// </summary>
public sealed record CleanRequest(IReadOnlyList<string> RuleIds, IReadOnlyList<string> Paths);
