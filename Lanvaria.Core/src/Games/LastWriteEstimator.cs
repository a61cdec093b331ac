using System.Diagnostics;

namespace Lanvaria.Core.Games;

/// <summary>Budgets for <see cref="LastWriteEstimator"/>. The walk must be able to
/// stop mid-tree. A budget, not a correctness limit.</summary>
public sealed record EstimateLimits(
    int MaxEntries = EstimateLimits.DefaultMaxEntries,
    TimeSpan? MaxDuration = null)
{
    /// <summary>20 000 entries and 2 s by default.</summary>
    private const int DefaultMaxEntries = 20_000;

    public static EstimateLimits Default { get; } = new(DefaultMaxEntries, TimeSpan.FromSeconds(2));

    /// <summary>
    /// A null MaxDuration means 2 s, so new EstimateLimits() matches Default.
    /// </summary>
    public TimeSpan Duration => MaxDuration ?? TimeSpan.FromSeconds(2);
}

/// <summary>
/// One estimator pass: the undated-install ranking value plus whether it hit a
/// budget. <see cref="Truncated"/> means the value may be missing the newest
/// write, so callers must not overwrite a safer (null) ranking.
/// </summary>
public sealed record LastWriteEstimate(DateTime? NewestUtc, bool Truncated);

/// <summary>
/// Newest file write under an install folder.
/// Walk failures mean the estimate is unavailable (null), never a bogus date;
/// a budget hit returns what was seen so far with Truncated = true.
/// </summary>
public static class LastWriteEstimator
{
    /// <summary>
    /// Recursion is done by hand so each child can be checked for reparse points and the budget
    /// before descending. AttributesToSkip None means hidden and system files count too.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,
        ReturnSpecialDirectories = false,
    };

    // Async so the single-game uninstall preflight can await it under its
    // preflight budget.
    public static async Task<DateTime?> EstimateAsync(
        string folder, EstimateLimits limits, CancellationToken ct) =>
        (await EstimateDetailedAsync(folder, limits, ct).ConfigureAwait(false)).NewestUtc;

    /// <param name="nowUtc">Injectable clock for the skew guard (tests); defaults to DateTime.UtcNow.</param>
    public static Task<LastWriteEstimate> EstimateDetailedAsync(
        string folder,
        EstimateLimits limits,
        CancellationToken ct,
        Func<DateTime>? nowUtc = null)
    {
        ct.ThrowIfCancellationRequested();
        // A null limits falls back to 20 000 entries and 2 s.
        limits ??= EstimateLimits.Default;

        // The walk is synchronous, so it runs on the thread pool. The cutoff is one day past now:
        // with now at Jan 2 12:00, writes after Jan 3 12:00 are skipped.
        return Task.Run(
            () => Walk(folder, limits, (nowUtc?.Invoke() ?? DateTime.UtcNow).AddDays(1), ct),
            ct);
    }

    /// <param name="folder">The install folder; non-rooted or missing → no date, not truncated.</param>
    /// <param name="limits">Entry/time budget for the walk.</param>
    /// <param name="latestAccepted">Writes past this are clock skew, not usable recency.</param>
    private static LastWriteEstimate Walk(
        string folder, EstimateLimits limits, DateTime latestAccepted, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new LastWriteEstimate(null, false);
        }
        try
        {
            // A relative path would resolve against the current directory, so it yields no date.
            if (!Path.IsPathFullyQualified(folder) || !Directory.Exists(folder))
            {
                return new LastWriteEstimate(null, false);
            }
        }
        catch (Exception)
        {
            return new LastWriteEstimate(null, false);
        }
        Stopwatch clock = Stopwatch.StartNew();

        DateTime? newest = null;
        int count = 0;
        // An explicit stack means deep trees cannot overflow the call stack. The order is
        // depth-first, so a truncated result reflects only the branches reached.
        var stack = new Stack<string>();
        stack.Push(folder);
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var directory = stack.Pop();
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(directory).EnumerateFileSystemInfos("*", Options);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Only this directory is lost; the walk keeps going with the rest.
                continue;
            }
            try // per-directory guard: one bad enumeration keeps the partials
            {
                foreach (var entry in entries)
                {
                    // Stop on the entry past the budget, so MaxEntries == N
                    // examines exactly N entries.
                    if (++count > limits.MaxEntries || clock.Elapsed >= limits.Duration)
                    {
                        return new LastWriteEstimate(newest, true);
                    }
                    // Checks cancellation every 256 entries (count 256, 512, ...), so a huge
                    // single directory still stops promptly.
                    if ((count & 0xFF) == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                    FileAttributes attributes;
                    try
                    {
                        attributes = entry.Attributes;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // Symlinks and junctions are not followed: they may lead
                    // outside the install folder.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }
                    if ((attributes & FileAttributes.Directory) != 0)
                    {
                        stack.Push(entry.FullName);
                        continue;
                    }
                    DateTime write;
                    try
                    {
                        write = entry.LastWriteTimeUtc;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    // Out-of-range times are skipped, not clamped, so they can never become the
                    // newest date.
                    if (write > latestAccepted || write.Year < 1981)
                    {
                        continue;
                    }
                    if (newest is null || write > newest.Value)
                    {
                        newest = write;
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // partial results so far; never a bogus date, just less of one
            }
        }
        // A finished walk with no usable write gives null, not truncated.
        return new LastWriteEstimate(newest, false);
    }
}
