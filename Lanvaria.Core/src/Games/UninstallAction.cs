namespace Lanvaria.Core.Games;

/// <summary>
/// Action de désinstallation d'un jeu.
/// </summary>
/// <param name="Kind">Type d'action (« UninstallString », « QuietUninstallString »).</param>
/// <param name="Target">Commande ou fichier cible.</param>
public sealed record UninstallAction(string Kind, string Target);
