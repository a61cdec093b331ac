using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvaria.Core.Software;

/// <summary>Un dossier système : un nom, au plus avec un joker en fin, et les emplacements où il vaut (aucun = partout).</summary>
public sealed record SystemFolderRule(string Name, IReadOnlyList<string> Locations) {
    /// <summary>
    /// The location filter is applied first, and an empty Locations list lets the rule apply
    /// anywhere. A trailing '*' makes a case-insensitive prefix match: "Foo*" matches both "Foo"
    /// and "Foobar".
    /// </summary>
    public bool Matches(string folderName, string location) {
        if (Locations.Count > 0 && !Locations.Contains(location, StringComparer.OrdinalIgnoreCase))
            return false;
        if (!Name.EndsWith('*'))
            return string.Equals(folderName, Name, StringComparison.OrdinalIgnoreCase);
        return folderName.StartsWith(Name.Substring(0, Name.Length - 1), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>Le contenu de <c>orphans.json</c>, une fois vérifié.</summary>
public sealed record OrphanRules(
    IReadOnlyList<SystemFolderRule> SystemFolders,
    IReadOnlyList<string> NeverCandidates,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Aliases,
    IReadOnlyList<string> PersonalDataNames,
    IReadOnlyList<string> PersonalDataMarkers,
    IReadOnlyList<string> PersonalDataFilePatterns,
    IReadOnlyList<string> ModpackMarkers);
