namespace Lanvaria.Core.Caches;

/// <summary>One path a rule points at. For a directory it's the sizing verdict; for a file, its own.</summary>
/// <param name="Path">The directory, or the single file, this target is.</param>
/// <param name="IsDirectory">True when <paramref name="Path" /> is a directory — for those, the size is over its contents.</param>
/// <param name="SizeOnDisk">Allocated bytes (what the user's volume loses).</param>
/// <param name="LogicalSize">Exact sum of file lengths. Disagreement with SizeOnDisk means sparse/compressed/NTFS-cluster-rounded files.</param>
/// <param name="FileCount">Files counted; 0 when not a directory.</param>
/// <param name="AccessDenied">The walk hit a directory it couldn't read — the number is a floor.</param>
/// <param name="Refusal">The containment verdict, or null when clean. A target with this set is left out of its finding's totals.</param>
/// <param name="Unreadable">A * expansion matched a path that couldn't be validated (a control char, an over-long component).</param>
public sealed record CacheTarget(
    string Path,
    bool IsDirectory,
    long SizeOnDisk,
    long LogicalSize,
    long FileCount,
    bool AccessDenied,
    string? Refusal = null,
    bool Unreadable = false);
