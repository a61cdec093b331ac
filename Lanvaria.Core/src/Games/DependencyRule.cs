namespace Lanvaria.Core.Games;

/// <summary>
/// Un outil de jeu déclaré dans <c>dependencies.json</c>, sous l'une des deux formes : le jeu que
/// nomme une clé d'un fichier ini de l'outil (<see cref="IniFile"/>, <see cref="IniKey"/>), ou
/// l'outil présent à <see cref="ToolPath"/> pour les jeux dont le nom contient
/// <see cref="GameNameContains"/>. Les champs de l'autre forme sont null.
/// </summary>
public sealed record DependencyRule(
    string ToolName,
    string? IniFile,
    string? IniKey,
    string? ToolPath,
    string? GameNameContains);
