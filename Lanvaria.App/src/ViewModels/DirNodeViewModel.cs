using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.ViewModels;

/// <summary>One row in the analysis tree; children are loaded the first time you expand a row, not all at once.</summary>
public sealed partial class DirNodeViewModel : ObservableObject
{
    public const string SmallFilesName = "(petits fichiers)";

    private IReadOnlyList<DirNodeViewModel>? _children;

    private DirNodeViewModel(
        NodeKind kind, string name, string fullPath, DirNode? node,
        int level, long sizeOnDisk, long logicalSize, long fileCount, DateTime lastWriteUtc)
    {
        Kind = kind;
        Name = name;
        FullPath = fullPath;
        Node = node;
        Level = level;
        SizeOnDisk = sizeOnDisk;
        LogicalSize = logicalSize;
        FileCount = fileCount;
        LastWriteUtc = lastWriteUtc;
    }

    public static DirNodeViewModel ForRoot(DirNode root) => ForDirectory(root, 0);

    private static DirNodeViewModel ForDirectory(DirNode d, int level) => new(
        NodeKind.Directory, d.Name, d.FullPath, d, level, d.SizeOnDisk, d.LogicalSize, d.FileCount, d.LastWriteUtc);

    public NodeKind Kind { get; }
    public string Name { get; }

    /// <summary>Full folder path for the Explorer context menu; null on the synthetic "(petits fichiers)" row,
    /// which has no single folder behind it.</summary>
    public string? FullPath { get; }
    public DirNode? Node { get; }
    public int Level { get; }
    public long SizeOnDisk { get; }
    public long LogicalSize { get; }
    public long FileCount { get; }
    public DateTime LastWriteUtc { get; }

    /// <summary>
    /// File rows and the small-files row have no Node, so they never offer to expand.
    /// </summary>
    public bool HasChildren => Node is { } n && (n.Children.Count > 0 || n.BigFiles.Count > 0 || n.SmallFilesCount > 0);
    [ObservableProperty] private bool _isExpanded;
    public bool ChildrenLoaded => _children is not null;

    /// <summary>The children, built on first access and then cached.</summary>
    public IReadOnlyList<DirNodeViewModel> Children => _children ??= LoadChildren();

    public string SizeOnDiskText => ByteFormat.Format(SizeOnDisk);
    public string LogicalSizeText => Kind == NodeKind.SmallFiles ? "-" : ByteFormat.Format(LogicalSize);
    public string FilesText => Fr.Count(FileCount);
    public string ModifiedText => Kind == NodeKind.SmallFiles ? "" : Fr.Date(LastWriteUtc);
    public bool HasPath => FullPath != null;

    /// <summary>Sizes to compare with the smaller one (clusters, cloud placeholders, reparse points) only appear
    /// when they differ by more than a tenth of the disk size; otherwise the dual column is mostly noise.</summary>
    public bool LogicalDiffers => Kind != NodeKind.SmallFiles && LogicalSizeDiffers(LogicalSize, SizeOnDisk);

    /// <summary>Warning shown on a folder we only partly read: access denied shrinks its size, and a link isn't followed.</summary>
    public string? Badge
    {
        get
        {
            var n = Node;
            if (n is null)
            {
                return null;
            }

            // Capacity 3 covers every badge that can be added below.
            var parts = new List<string>(3);
            if (n.AccessDenied)
            {
                parts.Add("accès admin requis");
            }

            if (n.ReadError)
            {
                parts.Add("illisible");
            }

            if (n.IsReparsePoint)
            {
                parts.Add("lien (non suivi)");
            }

            return parts.Count == 0 ? null : string.Join(" · ", parts);
        }
    }

    /// <summary>"Nom, 1,9 Go, accès admin requis": what the screen reader says for a row in the tree.
    /// </summary>
    public override string ToString() => Badge is { } badge ? $"{Name}, {SizeOnDiskText}, {badge}" : $"{Name}, {SizeOnDiskText}";

    /// <summary>Same display rule for every row that compares the two sizes.</summary>
    public static bool LogicalSizeDiffers(long logical, long onDisk) =>
        Math.Abs((decimal)logical - onDisk) * 10m > Math.Max(0L, onDisk);

    private IReadOnlyList<DirNodeViewModel> LoadChildren()
    {
        var n = Node;
        if (n is null)
        {
            return Array.Empty<DirNodeViewModel>();
        }

        var level = Level + 1;
        // The +1 leaves room for the small-files row.
        var list = new List<DirNodeViewModel>(n.Children.Count + n.BigFiles.Count + 1);
        foreach (var child in n.Children)
        {
            list.Add(ForDirectory(child, level));
        }

        foreach (var file in n.BigFiles)
        {
            // Files get FileCount 1 and no Node, so they have no children.
            list.Add(new(NodeKind.File, Path.GetFileName(file.FullPath), file.FullPath, null, level,
                file.SizeOnDisk, file.LogicalSize, 1, file.LastWriteUtc));
        }

        // Either a count or a size on its own is enough to add the row.
        if (n.SmallFilesCount > 0 || n.SmallFilesSize > 0)
        {
            list.Add(new(NodeKind.SmallFiles, SmallFilesName, null, null, level,
                n.SmallFilesSize, n.SmallFilesSize, n.SmallFilesCount, default));
        }

        // Sorts folders, files and the small-files row together, largest on disk first. List.Sort
        // isn't stable, so rows with equal sizes have no fixed order.
        list.Sort((a, b) => b.SizeOnDisk.CompareTo(a.SizeOnDisk));
        return list;
    }
}
