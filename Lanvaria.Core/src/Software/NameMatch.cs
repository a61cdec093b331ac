namespace Lanvaria.Core.Software;

/// <summary>
/// Le rattachement d'un nom de dossier à un logiciel installé : la règle qui a joué, l'entrée
/// installée reconnue (telle qu'affichée) et la façon dont les noms se ressemblent.
/// </summary>
public sealed record NameMatch(AssociationRule Rule, string MatchedWith, string How);
