namespace Lanvaria.Core.Software;

/// <summary>
/// Une installation connue hors du registre de désinstallation (un jeu d'un launcher, par exemple) :
/// son nom, son éditeur s'il est connu, son dossier s'il est connu, et la source qui l'a fournie.
/// </summary>
public sealed record NamedInstall(string Name, string? Publisher, string? InstallPath, string Source);
