using Lanvaria.Core.Cleaning;

namespace Lanvaria.Core.Caches;

/// <summary>A clean request for the elevated path; always permanent.
/// RequiresExplicitPermanentRuleIds defaults to an empty list.
/// </summary>
public sealed record AdminCleanRequest(
    IReadOnlyList<string> RuleIds,
    IReadOnlyList<string> Paths,
    long EstimatedBytes,
    IReadOnlyList<CleanItem> Items)
{
    /// <summary>
    /// Fixed at true with no setter, so no request can ask for trash instead.
    /// </summary>
    public bool Permanent => true;
    /// <summary>
    /// Empty rather than null, so readers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> RequiresExplicitPermanentRuleIds { get; init; } = Array.Empty<string>();
}
