/*
 * Holds one analysis' output: the candidates, counts of examined and associated folders, snapshot
 * completeness, notes and warnings. Init-only extras default to zero or empty.
 */
using System;
using System.Collections.Generic;

namespace Lanvaria.Core.Software;

/// <summary>Le résultat d'une analyse des fantômes.</summary>
public sealed record LeftoverResult(
    IReadOnlyList<OrphanCandidate> Candidates,
    int FoldersExamined,
    int FoldersAssociated,
    bool SnapshotComplete,
    IReadOnlyList<string> Notes,
    IReadOnlyList<string> Warnings)
{
    public int UninspectedProcesses { get; init; }

    public IReadOnlyList<string> InfoNotes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Keys ignore case, like the map LeftoverAnalysis fills.
    /// </summary>
    public IReadOnlyDictionary<string, FolderInfo> Folders { get; init; } =
        new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase);
}
