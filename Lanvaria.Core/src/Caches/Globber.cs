namespace Lanvaria.Core.Caches;

/// <summary>
/// Result of expanding a pattern: the matched paths plus any directories we
/// were denied access to.
/// </summary>
public sealed record ExpandResult(IReadOnlyList<string> Paths,
                                  IReadOnlyList<string> AccessDenied)
{
    public static ExpandResult Empty { get; } = new([], []);
}

/// <summary>
/// Longest constant directory prefix of a pattern. <see cref="Remainder"/> is
/// the tail of the pattern relative to <see cref="Path"/>.
/// </summary>
public sealed record PatternPrefix(string Path, bool Complete)
{
    /// <summary>
    /// Set through an initializer rather than the constructor; stays empty otherwise.
    /// </summary>
    public string Remainder { get; init; } = "";
}

/// <summary>
/// Pattern expansion record.
/// </summary>
public sealed record PatternExpansion(string Pattern, ExpandResult Result)
{
    /// <summary>
    /// Zero matched paths still counts as complete; only a denied directory makes it partial.
    /// </summary>
    public bool Complete => Result.AccessDenied.Count == 0;
}
