namespace Lanvaria.Core.Scan;

public sealed record ScanProgress(string Root, long Files, long Bytes, string CurrentDir);

public sealed record ScanResult(
    string Root,
    DirNode Tree,
    IReadOnlyList<FileEntry> Top50,
    IReadOnlyList<ExtensionStat> Extensions,
    DateTime StartedUtc,
    TimeSpan Duration,
    long TotalBytes,
    long FreeBytes)
{
    /// <summary>Lazy pre-order walk over the aggregated big-file lists in the tree.</summary>
    public IEnumerable<FileEntry> EnumerateBigFiles()
    {
        // Children are pushed in order and popped last-first, so siblings come out in reverse
        // order. The explicit stack keeps very deep trees off the call stack.
        var stack = new Stack<DirNode>();
        stack.Push(Tree);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            foreach (var f in node.BigFiles)
                yield return f;

            foreach (var c in node.Children)
                stack.Push(c);
        }
    }

    /// <summary>
    /// Resolves a full path to its node in <see cref="Tree"/>, or null. Case-insensitive.
    /// Walks down from the root matching path segments, so it's O(depth × fan-out).
    /// </summary>
    public DirNode? Find(string path)
    {
        // Both sides drop trailing separators so a root such as "C:\" becomes "C:" and "C:\Users"
        // still matches its prefix.
        var target = path.TrimEnd('\\');
        var rootPath = Tree.FullPath.TrimEnd('\\');

        if (string.Equals(target, rootPath, StringComparison.OrdinalIgnoreCase))
            return Tree;

        // Including the separator in the prefix stops root "C:\Foo" from matching "C:\Foo2". The
        // length check requires at least one character after it.
        if (target.Length <= rootPath.Length + 1 ||
            !target.StartsWith(rootPath + '\\', StringComparison.OrdinalIgnoreCase))
            return null;

        var node = Tree;
        foreach (var seg in target[(rootPath.Length + 1)..].Split('\\'))
        {
            DirNode? next = null;
            foreach (var c in node.Children)
            {
                if (string.Equals(c.Name, seg, StringComparison.OrdinalIgnoreCase))
                {
                    next = c;
                    // The first child whose name matches case-insensitively wins.
                    break;
                }
            }
            if (next is null) return null;
            node = next;
        }
        return node;
    }
}
