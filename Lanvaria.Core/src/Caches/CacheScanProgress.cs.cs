namespace Lanvaria.Core.Caches;

/// <param name="RulesDone">Rules finished scanning so far.</param>
/// <param name="RulesTotal">Rules this run will scan in total.</param>
/// <param name="RuleId">The rule that just finished.</param>
public sealed record CacheScanProgress(int RulesDone, int RulesTotal, string RuleId);
