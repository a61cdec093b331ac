namespace Lanvaria.Core.Files;

/// <summary>Options for a duplicate scan.</summary>
public sealed record DuplicateOptions(
    long MinSize = 1 << 20, // 1 MB
    IReadOnlySet<string>? ExcludedExtensions = null,
    IReadOnlyList<string>? ExcludedRoots = null)
{
    /// <summary>
    /// Lookups ignore case, so ".PAK" and ".pak" both match; each entry includes its leading dot.
    /// </summary>
    public static readonly IReadOnlySet<string> DefaultExcludedExtensions = new HashSet<string>(
        [".rpf", ".pak", ".vpk", ".bik", ".ucas", ".utoc"], StringComparer.OrdinalIgnoreCase);
}

/// <summary>A set of byte-identical files.</summary>
public sealed record DuplicateGroup(long Size, IReadOnlyList<string> Paths)
{
    /// <summary>Bytes lost to the extra copies (every path but the one you keep).</summary>
    public long Wasted => Size * (Paths.Count - 1);
}

/// <summary>
/// FullReads is a long while the other counts are ints.
/// </summary>
public sealed record DuplicateScanStats(int Skipped, int Unreadable, int Offline, long FullReads);

public sealed record DuplicateScanResult(IReadOnlyList<DuplicateGroup> Groups, DuplicateScanStats Stats);
