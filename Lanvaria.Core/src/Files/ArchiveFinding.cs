using System;
using System.Collections.Generic;

namespace Lanvaria.Core.Files;

/// <summary>
/// Un élément signalé par le détecteur d'archives : chemin, taille, nature, chemin associé et explication.
/// </summary>
public sealed record ArchiveFinding(
    string ArchivePath,
    long   Size,
    string Kind,
    string RelatedPath,
    string Explanation)
{
    /// <summary>Tous les fichiers d'une archive multi-volume (<c>.part1.rar</c> + <c>.part2.rar</c>…).</summary>
    public IReadOnlyList<string> Parts { get; init; } = Array.Empty<string>();

    /// <summary>Vrai pour une archive fractionnée.</summary>
    public bool MultiPart { get; init; }
}
