/*
 * Token types hold the generation and disk generation they were built with, alongside a duplicate,
 * archive or installer deletion check. Archive tokens also keep the findings list. Internal
 * constructors and setters mean only this assembly can create or change tokens. Each preview
 * request pairs a token with the selected paths.
 */
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Files;

namespace Lanvaria.App.Services;

public sealed class DuplicateSearchToken
{
    /// <summary>
    /// Stores the values exactly as passed, with no validation.
    /// </summary>
    internal DuplicateSearchToken(int generation, int diskGeneration, DuplicateDeletionCheck check)
    {
        Generation = generation;
        DiskGeneration = diskGeneration;
        Check = check;
    }

    internal int Generation { get; }
    internal int DiskGeneration { get; }
    internal DuplicateDeletionCheck Check { get; }
    /// <summary>
    /// Starts as an empty set, so readers never see null. Only this assembly can replace it.
    /// </summary>
    public IReadOnlySet<string> NotIdentical { get; internal set; } = new HashSet<string>();
}

public sealed class ArchiveSearchToken
{
    internal ArchiveSearchToken(int generation, int diskGeneration, ArchiveDeletionCheck check, IReadOnlyList<ArchiveFinding> findings)
    {
        Generation = generation;
        DiskGeneration = diskGeneration;
        Check = check;
        Findings = findings;
    }

    internal int Generation { get; }
    internal int DiskGeneration { get; }
    internal ArchiveDeletionCheck Check { get; }
    internal IReadOnlyList<ArchiveFinding> Findings { get; }
}

public sealed class InstallerSearchToken
{
    internal InstallerSearchToken(int generation, int diskGeneration, InstallerDeletionCheck check)
    {
        Generation = generation;
        DiskGeneration = diskGeneration;
        Check = check;
    }

    internal int Generation { get; }
    internal int DiskGeneration { get; }
    internal InstallerDeletionCheck Check { get; }
}

/// <summary>
/// Paths are kept as given, with no copy or deduplication here.
/// </summary>
public sealed record DuplicatePreviewRequest(DuplicateSearchToken Token, IReadOnlyList<string> Paths);
public sealed record ArchivePreviewRequest(ArchiveSearchToken Token, IReadOnlyList<string> Paths);
public sealed record InstallerPreviewRequest(InstallerSearchToken Token, IReadOnlyList<string> Paths);
