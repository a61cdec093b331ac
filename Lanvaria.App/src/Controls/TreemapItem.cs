using System.IO;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.Controls;

/// <summary>
/// Un bloc de la carte : un sous-dossier (<see cref="Directory"/>), un gros fichier, ou un
/// regroupement sans chemin propre (les petits fichiers d'un dossier, les blocs en trop).
/// La surface suit <see cref="Size"/>, la taille sur disque.
/// </summary>
public sealed class TreemapItem
{
    public TreemapItem(string name, long size, string? fullPath, DirNode? directory, bool isRemainder = false)
    {
        Name = name;
        Size = size;
        FullPath = fullPath;
        Directory = directory;
        IsRemainder = isRemainder;
    }

    public string Name { get; }
    public long Size { get; }

    /// <summary>Null sur un regroupement : aucun dossier ni fichier unique derrière lui.</summary>
    public string? FullPath { get; }

    /// <summary>Le dossier, dans lequel la carte peut descendre ; null pour un fichier ou un regroupement.</summary>
    public DirNode? Directory { get; }

    public bool IsDirectory => Directory is not null;

    /// <summary>Un regroupement (petits fichiers, blocs en trop) : son nom n'est pas écrit dans les blocs imbriqués.</summary>
    public bool IsRemainder { get; }

    /// <summary>Les sous-dossiers, les gros fichiers et les petits fichiers regroupés d'un dossier.</summary>
    public static IReadOnlyList<TreemapItem> ChildrenOf(DirNode node)
    {
        var items = new List<TreemapItem>(node.Children.Count + node.BigFiles.Count + 1);
        foreach (var child in node.Children)
            items.Add(new TreemapItem(child.Name, child.SizeOnDisk, child.FullPath, child));
        foreach (var file in node.BigFiles)
            items.Add(new TreemapItem(Path.GetFileName(file.FullPath), file.SizeOnDisk, file.FullPath, null));
        if (node.SmallFilesSize > 0)
            items.Add(new TreemapItem(DirNodeViewModel.SmallFilesName, node.SmallFilesSize, null, null, isRemainder: true));
        return items;
    }

    /// <summary>
    /// Au plus <paramref name="max"/> blocs : les plus gros gardent le leur, les autres sont
    /// réunis en un dernier bloc « (N autres) » de leur taille cumulée.
    /// </summary>
    public static IReadOnlyList<TreemapItem> Limit(IReadOnlyList<TreemapItem> items, int max)
    {
        if (items.Count <= max)
            return items;
        var sorted = items.OrderByDescending(i => i.Size).ToList();
        var kept = sorted.Take(Math.Max(0, max - 1)).ToList();
        var rest = sorted.Skip(kept.Count).ToList();
        kept.Add(new TreemapItem($"({Fr.Count(rest.Count)} autres)", rest.Sum(i => Math.Max(0, i.Size)), null, null, isRemainder: true));
        return kept;
    }
}
