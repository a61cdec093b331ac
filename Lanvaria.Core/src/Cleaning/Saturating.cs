using System.Text.Json.Serialization;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Totals that cannot overflow: one unbounded source (a directory full of 0-byte links,
/// a figure no validation ever sees) must not crash the app or make every total a lie.
/// </summary>
public static class Saturating
{
    /// <summary>Clamped at <see cref="long.MaxValue"/> — a negative input (external parser bug) is not a credit.</summary>
    public static long Add(long a, long b)
    {
        // Negative inputs count as zero, so Add(5, -3) is 5, not 2.
        if (a < 0) { a = 0; }
        if (b < 0) { b = 0; }
        // b is non-negative here, so long.MaxValue - b cannot overflow; Add(long.MaxValue - 1, 2)
        // gives long.MaxValue.
        return a <= long.MaxValue - b ? a + b : long.MaxValue;
    }

    /// <summary>
    /// Unlike Add, negatives pass through, so a gain can be negative: Sub(100, 150) is -50. Only
    /// overflow saturates.
    /// </summary>
    public static long Sub(long a, long b)
    {
        var r = a - b;
        // Overflow happened exactly when a and b differ in sign and r differs in sign from a;
        // Sub(long.MinValue, 1) gives long.MinValue.
        if (((a ^ b) & (a ^ r)) < 0) { return a >= 0 ? long.MaxValue : long.MinValue; }
        return r;
    }

    public static long Sum(System.Collections.Generic.IEnumerable<long> values)
    {
        // Empty input sums to 0; once the total reaches long.MaxValue it stays there.
        var sum = 0L;
        foreach (var v in values) { sum = Add(sum, v); }
        return sum;
    }
}

/// <summary>Outcome of a clean: measured space, held bytes, per-file detail.</summary>
public sealed record CleanReport(
    long EstimatedBytes,
    long FreeBefore,
    long FreeAfter,
    long LockedBytes,
    IReadOnlyList<CleanEntryResult> Entries)
{
    /// <summary>Actually freed: Before/After free-space measurement (source of truth, not a per-file sum).</summary>
    [JsonIgnore]
    public long RealGainBytes => FreeSpaceMeasured ? Saturating.Sub(FreeAfter, FreeBefore) : 0;

    /// <summary>
    /// False when the volume could not be measured (nothing removed, destination volume
    /// unreadable afterwards...). Zero <see cref="RealGainBytes"/> can then mean "unknown", not
    /// "nothing freed" — never presented as a confident 0.
    /// </summary>
    public bool FreeSpaceMeasured { get; init; } = true;

    public DeleteMethod Method { get; init; }
    public bool Cancelled { get; init; }

    /// <summary>Scanned but not cleaned: protected paths, link/reparse refusals, gone items.</summary>
    public long DeniedBytes { get; init; }

    /// <summary>Multi-user advisory computed on the scan that fed this clean.</summary>
    public IReadOnlyList<string> RunningProcessesAtStart { get; init; } = System.Array.Empty<string>();

    /// <summary>Injected category warnings and the priority-claim notice — the same lines the scan UI shows.</summary>
    public IReadOnlyList<string> Notes { get; init; } = System.Array.Empty<string>();

    /// <summary>Non-null when the journal rows could not be written: removal succeeded, the history is incomplete.</summary>
    public string? JournalError { get; init; }

    /// <summary>
    /// Removals facts that SURVIVED the history entry: the journal rows could not be
    /// written, so without this the UI would say "removed" to a user with no way to find
    /// out what. A non-empty list means the operation is EXPLICITLY not in the Journal.
    /// </summary>
    public IReadOnlyList<CleanEntryResult> UnloggedEntries { get; init; } = System.Array.Empty<CleanEntryResult>();

    /// <summary>id of the operation in the journal — null when nothing was recorded.</summary>
    public long? OperationId { get; init; }

    /// <summary>Sum of the estimated sizes of the entries that succeeded.</summary>
    [JsonIgnore]
    public long DeletedBytes => Saturating.Sum((Entries ?? System.Array.Empty<CleanEntryResult>()).Where(e => e.Success).Select(e => e.Size));
}
