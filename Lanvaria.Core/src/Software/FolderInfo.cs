/*
 * Records one scanned folder's size, timestamps and content flags, and derives its name and
 * whether it counts as empty or only partly read.
 */
namespace Lanvaria.Core.Software;
public sealed record FolderInfo(
    string Path,
    long SizeOnDisk,
    DateTime LastWriteUtc,
    bool HasExecutables,
    bool HasRunningProcess,
    string Location,
    IReadOnlyList<string>? TopLevelNames = null,
    bool IsHiddenSystem = false,
    bool IsReparsePoint = false,
    string? ProductName = null)
{
    public bool MayHoldPersonalData { get; init; }
    public bool ContainsDrivers { get; init; }
    public bool Unreadable { get; init; }
    public bool PartialScan { get; init; }
    /// <summary>
    /// Trailing separators are trimmed first, so "C:\Apps\Foo\" yields "Foo", not an empty name.
    /// </summary>
    public string Name => System.IO.Path.GetFileName(Path.TrimEnd('\\', '/'));
    /// <summary>
    /// A null TopLevelNames means unlisted, not empty, and an unreadable or partial scan never
    /// counts as empty.
    /// </summary>
    public bool IsEmpty => TopLevelNames is { Count: 0 } && !Unreadable && !PartialScan;
    public bool IsIncompletelyRead => Unreadable || PartialScan;
}
