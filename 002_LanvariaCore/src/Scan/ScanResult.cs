namespace Lanvaria.Core.Scan;

/// <summary>
/// Resultat d'une analyse arborescente, <see cref="FolderTree"/>.
/// </summary>
public sealed record ScanResult(
    string FullPath,
    DirNode FolderTree,
    IReadOnlyList<FileEntry> BigFiles,
    IReadOnlyList<ExtensionStat> ByExtension,
    DateTime StartedAtUtc,
    TimeSpan Duration,
    long TotalSpace,
    long FreeSpace);

/// <summary>
/// Volume d'une extension : total sur disque et nombre de fichiers, rapportes a l'analyse.
/// </summary>
public sealed record ExtensionStat(string Extension, long SizeOnDisk, long Count);
