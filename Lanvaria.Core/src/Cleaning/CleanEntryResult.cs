using System.Text.Json.Serialization;

namespace Lanvaria.Core.Cleaning;

/// <summary>Outcome of one entry. <see cref="Size"/> is what the scan estimated; 0 when the item failed.</summary>
public sealed record CleanEntryResult(string Path, long Size, DeleteMethod Method, bool Success, bool Locked, string Error)
{
    /// <summary>Detail that is not an error — shown in the recap only when the item could not be recycled.</summary>
    public string Note { get; init; }

    /// <summary>Why it failed — a report alert is a result the user must understand at a glance.</summary>
    public CleanFailure Failure { get; init; }
}
