using Lanvaria.Core.Cleaning;

namespace Lanvaria.Core.Caches;

/// <param name="Rule">The declarative entry behind this finding — carried whole rather than flattened to its fields.</param>
/// <param name="Targets">Every unique on-disk target the rule's templates expanded to.</param>
/// <param name="RunningProcesses">Processes found running that relate to this rule.</param>
/// <param name="Notes">Remarks attached to this finding.</param>
/// <param name="Error">A condition that aborted this one rule and is reported, never absorbed. AccessDenied is the mid-walk recoverable kind; this is the all-or-nothing one.</param>
/// <param name="ExpansionDenied">`*` expansions whose matched path was rejected as unsafe (a control char, an over-long component).</param>

public sealed record CacheFinding(
    CacheRule Rule,
    IReadOnlyList<CacheTarget> Targets,
    IReadOnlyList<string> RunningProcesses,
    IReadOnlyList<string> Notes,
    string? Error = null,
    IReadOnlyList<string>? ExpansionDenied = null)
{
    /// <summary>Targets without a containment refusal; the totals below are summed over these, saturating instead of overflowing.</summary>
    private IEnumerable<CacheTarget> Accepted => Targets.Where(t => t.Refusal is null);

    /// <summary>
    /// Refused targets never count. Accepted targets of 4096 and 8192 bytes beside a refused 1 GB
    /// target give 12288. A target with AccessDenied still counts, so the sum is a floor.
    /// </summary>
    public long SizeOnDisk => Saturating.Sum(Accepted.Select(t => t.SizeOnDisk));
    public long FileCount => Saturating.Sum(Accepted.Select(t => t.FileCount));

    /// <summary>True when the walk hit a directory it couldn't read, OR a `*` expansion was denied outright — either way the real number is unknown, not zero.</summary>
    public bool AccessDenied => Targets.Any(t => t.AccessDenied) || (ExpansionDenied?.Count ?? 0) > 0;

    /// <summary>True when every accepted target is empty — nothing there at all.</summary>
    public bool IsEmpty => !Accepted.Any(t => t.SizeOnDisk > 0 || t.FileCount > 0);

    /// <summary>
    /// Mode must be Contents or Folder, and at least one accepted target must hold allocated bytes.
    /// Files with zero SizeOnDisk, or bytes only under refused targets, leave nothing to clean.
    /// </summary>
    public bool IsCleanable => Rule.Mode is RuleMode.Contents or RuleMode.Folder && Accepted.Any(t => t.SizeOnDisk > 0);
}
