using Lanvaria.Core.Common;

namespace Lanvaria.Core.Software;

/// <summary>
/// A detected orphan: a folder, autorun value, registry key, or service
/// that probably belongs to software no longer installed.
/// </summary>
public sealed record OrphanCandidate(
    string Path,
    long SizeOnDisk,
    int Confidence,
    string Label,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> Warnings,
    string Location,
    bool RequiresAdminToDelete,
    RiskLevel Risk);

/// <summary>
/// Explanation shown when hovering over "In progress" / "Excluded".
/// </summary>
public sealed record FolderExplanation(
    FolderVerdict Verdict,
    AssociationRule Rule,
    string? MatchedWith,
    string Message);
