using Lanvaria.Core.Scan;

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

/// <summary>
/// Finds byte-identical files among the files of a scan: same size first, then the same hash of
/// the first block, then the same hash of the whole content. Nothing is modified.
/// </summary>
public sealed class DuplicateFinder
{
    /// <summary>Size of the first block hashed before any full read.</summary>
    private const int HeadBytes = 64 * 1024;

    private const int Chunk = 1024 * 1024;

    private const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    private const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// Groups of identical files among <paramref name="files"/>, with the count of files left out.
    /// Progress goes from 0 to 1 over the bytes to hash.
    /// </summary>
    public Task<DuplicateScanResult> FindDetailedAsync(
        IEnumerable<FileEntry> files, DuplicateOptions options, IProgress<double>? progress, CancellationToken ct) =>
        Task.Run(() => Find(files, options ?? new DuplicateOptions(), progress, ct), ct);

    private static DuplicateScanResult Find(
        IEnumerable<FileEntry> files, DuplicateOptions options, IProgress<double>? progress, CancellationToken ct)
    {
        var excludedExtensions = options.ExcludedExtensions ?? DuplicateOptions.DefaultExcludedExtensions;
        var excludedRoots = (options.ExcludedRoots ?? [])
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => r.TrimEnd('\\', '/'))
            .ToList();

        // Same size is the first filter: a file whose size no other file shares is never read.
        var bySize = (files ?? [])
            .Where(f => !string.IsNullOrWhiteSpace(f.FullPath) && f.LogicalSize >= options.MinSize)
            .DistinctBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase)
            .Where(f => !excludedExtensions.Contains(Path.GetExtension(f.FullPath)))
            .Where(f => !excludedRoots.Any(r => UnderRoot(f.FullPath, r)))
            .GroupBy(f => f.LogicalSize)
            .Where(g => g.Count() > 1)
            .ToList();

        int skipped = 0, unreadable = 0, offline = 0;
        long fullReads = 0;
        var reporter = new Reporter(progress, Lanvaria.Core.Cleaning.Saturating.Sum(bySize.SelectMany(g => g).Select(f => f.LogicalSize)));
        var groups = new List<DuplicateGroup>();

        foreach (var sizeGroup in bySize)
        {
            ct.ThrowIfCancellationRequested();
            var size = sizeGroup.Key;

            // Only files still as the scan saw them are read: a file that changed since, a link,
            // a cloud placeholder or a system file is left out.
            var candidates = new List<string>();
            foreach (var entry in sizeGroup)
            {
                switch (Check(entry))
                {
                    case Status.Ok: candidates.Add(entry.FullPath); break;
                    case Status.Offline: offline++; reporter.Advance(size); break;
                    case Status.Unreadable: unreadable++; reporter.Advance(size); break;
                    default: skipped++; reporter.Advance(size); break;
                }
            }

            if (candidates.Count < 2)
            {
                reporter.Advance(size * candidates.Count);
                continue;
            }

            // Then the first block: most files of the same size already differ there.
            var byHead = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var path in candidates)
            {
                ct.ThrowIfCancellationRequested();
                var head = Hash(path, Math.Min(size, HeadBytes), ct);
                if (head is null) { unreadable++; reporter.Advance(size); continue; }
                if (!byHead.TryGetValue(head, out var list)) byHead[head] = list = new List<string>();
                list.Add(path);
            }

            foreach (var same in byHead.Values)
            {
                if (same.Count < 2 || size <= HeadBytes)
                {
                    // A file no larger than the first block was already hashed whole.
                    reporter.Advance(size * same.Count);
                    if (same.Count > 1) groups.Add(new DuplicateGroup(size, same));
                    continue;
                }

                // Last, the whole content.
                var byFull = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (var path in same)
                {
                    ct.ThrowIfCancellationRequested();
                    fullReads++;
                    var full = Hash(path, size, ct, reporter);
                    if (full is null) { unreadable++; continue; }
                    if (!byFull.TryGetValue(full, out var list)) byFull[full] = list = new List<string>();
                    list.Add(path);
                }

                groups.AddRange(byFull.Values.Where(l => l.Count > 1).Select(l => new DuplicateGroup(size, l)));
            }
        }

        reporter.Finish();
        return new DuplicateScanResult(
            groups.OrderByDescending(g => g.Wasted).ThenBy(g => g.Paths[0], StringComparer.OrdinalIgnoreCase).ToList(),
            new DuplicateScanStats(skipped, unreadable, offline, fullReads));
    }

    private enum Status { Ok, Skipped, Offline, Unreadable }

    private static Status Check(FileEntry entry)
    {
        FileInfo info;
        try
        {
            info = new FileInfo(entry.FullPath);
            if (!info.Exists) return Status.Unreadable;
        }
        catch (Exception) { return Status.Unreadable; }

        var attributes = info.Attributes;
        if ((attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess)) != 0)
            return Status.Offline;
        if ((attributes & FileAttributes.System) != 0)
            return Status.Skipped;
        try
        {
            // The scan's date may carry an unspecified kind; it is compared as UTC.
            return info.Length == entry.LogicalSize && info.LastWriteTimeUtc == entry.LastWriteUtc.ToUniversalTime()
                ? Status.Ok
                : Status.Skipped;
        }
        catch (Exception) { return Status.Unreadable; }
    }

    /// <summary>SHA-256 of the first <paramref name="length"/> bytes, or null when the file cannot be read.</summary>
    private static string? Hash(string path, long length, CancellationToken ct, Reporter? reporter = null)
    {
        var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Chunk);
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
            using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            long done = 0;
            while (done < length)
            {
                ct.ThrowIfCancellationRequested();
                var read = stream.Read(buffer, 0, (int)Math.Min(Chunk, length - done));
                // A file shorter than its size cannot be compared.
                if (read <= 0) return null;
                sha.AppendData(buffer, 0, read);
                done += read;
                reporter?.Advance(read);
            }

            return Convert.ToHexString(sha.GetHashAndReset());
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return null; }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
    }

    private static bool UnderRoot(string path, string root) =>
        path.Equals(root, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase);

    /// <summary>Bytes read or passed over, reported at most every 100 ms.</summary>
    private sealed class Reporter(IProgress<double>? progress, long total)
    {
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private long _done;
        private long _last = -1000;

        public void Advance(long bytes)
        {
            _done = Lanvaria.Core.Cleaning.Saturating.Add(_done, bytes);
            Tick(false);
        }

        public void Finish() => Tick(true);

        private void Tick(bool final)
        {
            if (progress is null) return;
            var now = _clock.ElapsedMilliseconds;
            if (!final && now - _last < 100) return;
            _last = now;
            var value = final || total <= 0 ? 1.0 : Math.Min(1.0, (double)_done / total);
            try { progress.Report(value); } catch { }
        }
    }
}
