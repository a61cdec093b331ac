namespace Lanvaria.Core.Cleaning;

/// <summary>NTFS/ReFS reparse tags and their classification into links, data files and cloud placeholders.</summary>
public static class ReparseTags
{
    public const uint MountPoint = 0xA0000003; // junctions and non-dedup volume mount points
    public const uint Symlink = 0xA000000C;    // real symbolic links
    public const uint AppExecLink = 0x8000001B; // Store-app aliases: processes, not data
    public const uint Wof = 0x80000017; // WIM-compressed program files
    public const uint Dedup = 0x80000013;
    public const uint Cloud = 0x9000001A; // cloud-files filter base tag
    public const uint OneDrive = 0x80000021;
    public const uint FilePlaceholder = 0x80000015;

    /// <summary>
    /// A tag of zero means the entry is not a reparse point.
    /// </summary>
    public static ReparseKind Classify(uint tag) => tag switch
    {
        0 => ReparseKind.None,
        Symlink or MountPoint or AppExecLink => ReparseKind.Link,
        Wof or Dedup => ReparseKind.DataFile,
        OneDrive or FilePlaceholder => ReparseKind.Cloud,
        _ => (tag & 0xFFFF0FFFu) == Cloud ? ReparseKind.Cloud : ReparseKind.Unknown, // CldFlt provider tags
    };
}
