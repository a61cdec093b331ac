namespace Lanvaria.App.Services;

using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.App.ViewModels;

/// <summary>
/// A plain, named note for the preview, with an optional hint.
/// </summary>
public sealed record PreviewNote(string Text, string? Hint = null);

/// <summary>
/// What is proposed before any deletion: scanned and listed, nothing changed on disk yet.
/// </summary>
public sealed class CleanPreview
{
    internal CleanPreview(
        PreviewKind kind,
        CacheSelection selection,
        bool permanent,
        int generation,
        IReadOnlyList<CacheFinding> findings,
        IReadOnlyList<PreviewNote> leftOut,
        IReadOnlyList<string>? remarks = null,
        PlanSpec? plan = null)
    {
        Plan = plan;
        Kind = kind;
        Selection = selection;
        Permanent = permanent;
        Generation = generation;
        Findings = findings;
        LeftOut = leftOut;
        // A null remarks list becomes empty, so callers never check for null.
        Remarks = remarks ?? Array.Empty<string>();
    }

    /// <summary>What kind of preview this is.</summary>
    public PreviewKind Kind { get; }

    /// <summary>What this preview acts on; may be null.</summary>
    internal PlanSpec? Plan { get; }
    /// <summary>
    /// Source of the estimate used by the outcome's EstimatedBytes.
    /// </summary>
    public CacheSelection Selection { get; }

    /// <summary>Whether this preview deletes permanently.</summary>
    public bool Permanent { get; }

    /// <summary>Cache generation the preview was built on: a scan since then expires it.</summary>
    public int Generation { get; }
    public IReadOnlyList<CacheFinding> Findings { get; }

    /// <summary>What was left out of the screen.</summary>
    public IReadOnlyList<PreviewNote> LeftOut { get; }

    /// <summary>Advisory notes shown with the preview.</summary>
    public IReadOnlyList<string> Remarks { get; }

    /// <summary>
    /// A missing plan contributes zero bytes.
    /// </summary>
    private static long Accepted(CleanPlan? p) => p?.TotalBytes ?? 0;

    /// <summary>What lands in the recycle bin. This is what the confirmation's "envoyé à la corbeille" says.</summary>
    public long RecycleBytes => Saturating.Add(
        Selection.UserPlan is { Method: DeleteMethod.RecycleBin } p ? Accepted(p) : 0,
        Accepted(Selection.UserPlanRecycleOnly));

    /// <summary>What leaves the disk now: everything estimated that does not go to the bin.</summary>
    public long PermanentBytes => Math.Max(0, Saturating.Sub(Selection.TotalEstimatedBytes, RecycleBytes));

    /// <summary>
    /// Refused items alone are no work. Any admin item, or any bin drive to empty, is work.
    /// </summary>
    public bool HasWork =>
        HasItems(Selection.UserPlan) || HasItems(Selection.UserPlanRecycleOnly)
        || Selection.AdminRequest?.Items?.Count > 0
        || Selection.RecycleBinDrives.Count > 0;

    /// <summary>
    /// "== true" makes a null plan count as having no items.
    /// </summary>
    private static bool HasItems(CleanPlan? p) => p?.Items.Any(i => i.Refusal is null) == true;
}

/// <summary>
/// The confirmation's dialog-facing half. The shape of a run is injected by the service, so the
/// dialog never names which cleaning its commands execute.
/// </summary>
internal readonly record struct ConfirmAttempt(Task<CleanOutcome> Execution, string? Error);

internal sealed record DialogLink(
    Func<bool, Task<CleanPreview>> Rebuild,
    Func<ConfirmAttempt> Confirm,
    Action Discard);
