using System;
using System.Collections.Generic;

namespace Lanvaria.Core.Scan;

/// <summary>
/// Node of the live-scan tree: the aggregate built while walking one folder.
/// </summary>
public sealed class DirNode {
    /// <summary>
    /// FullPath is stored as given; it is not rebuilt from Parent and Name.
    /// </summary>
    public DirNode(string name, string fullPath, DirNode? parent) {
        Name = name;
        FullPath = fullPath;
        Parent = parent;
    }

    public string Name { get; }
    public string FullPath { get; }
    public DirNode? Parent { get; }
    /// <summary>
    /// Children and BigFiles start empty and are filled by whoever walks the folder. The node never
    /// fills them itself.
    /// </summary>
    public List<DirNode> Children { get; } = [];

    /// <summary>Files at least as big as the small-file threshold.</summary>
    public List<FileEntry> BigFiles { get; } = [];

    /// <summary>Sum of logical sizes in this folder plus its whole subtree.</summary>
    public long LogicalSize { get; set; }

    /// <summary>Sum of on-disk (cluster-rounded) sizes in this folder plus its whole subtree.</summary>
    public long SizeOnDisk { get; set; }

    /// <summary>File count in this folder plus its whole subtree.</summary>
    public long FileCount { get; set; }

    /// <summary>Greatest last-write time in the subtree, UTC.</summary>
    public DateTime LastWriteUtc { get; set; }

    /// <summary>
    /// Access-rights failures are recorded here. Enumeration failures for any other reason set
    /// ReadError instead.
    /// </summary>
    public bool AccessDenied { get; set; }

    /// <summary>True when this folder is a junction/mount point and was deliberately not entered.</summary>
    public bool IsReparsePoint { get; set; }

    /// <summary>True when enumerating this folder failed for a reason other than access rights.</summary>
    public bool ReadError { get; set; }

    /// <summary>Logical size of direct files below the "small" threshold, excluded from <see cref="BigFiles"/>.</summary>
    public long SmallFilesSize { get; set; }

    /// <summary>Count of direct files below the "small" threshold.</summary>
    public long SmallFilesCount { get; set; }
}
