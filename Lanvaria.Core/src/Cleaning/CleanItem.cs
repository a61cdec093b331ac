namespace Lanvaria.Core.Cleaning;

/// <summary>A single file or folder the planner proposes to remove.</summary>
/// <param name="Path">Full path on disk.</param>
/// <param name="IsDirectory">Whether the path is a folder.</param>
/// <param name="SizeOnDisk">Cluster-aligned allocated size, by the definition stated on the report screen.</param>
/// <param name="ContentsOnly">
/// Enumerate and delete the folder's children, never the folder itself.
/// </param>
/// <param name="Refusal">Why the item may not be removed, or <see langword="null"/> when it may.</param>
public sealed record CleanItem(
    string Path,
    bool IsDirectory,
    long SizeOnDisk,
    bool ContentsOnly,
    string? Refusal = null);
