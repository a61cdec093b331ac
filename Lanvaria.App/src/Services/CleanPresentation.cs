/*
 * Records that describe a clean run for display: one per part with its state, optional report or
 * error, and estimated bytes, plus one per path with size text and status.
 */
using Lanvaria.Core.Cleaning;

namespace Lanvaria.App.Services;

public sealed record CleanPart(
    CleanPartKind Kind,
    PartState State,
    CleanReport? Report,
    string? Error,
    long EstimatedBytes)
{
    /// <summary>
    /// Any kind not matched above, including ones added later, falls through to the "Mode
    /// administrateur" caption.
    /// </summary>
    public string Label => Kind switch
    {
        CleanPartKind.EmptyRecycleBin => "Corbeille vidée",
        CleanPartKind.Recycle or CleanPartKind.RecycleOnly => "Envoyés à la corbeille",
        CleanPartKind.Permanent => "Supprimés définitivement",
        _ => "Mode administrateur"
    };
}

public sealed record CleanDetailRow(
    string Part,
    string Path,
    long Size,
    string SizeText,
    string Status,
    string? Error,
    bool Success)
{
    public override string ToString() => $"{Path}, {SizeText}, {Status}";
}
