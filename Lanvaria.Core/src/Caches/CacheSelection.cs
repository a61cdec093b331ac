using System.Collections.Generic;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.Core.Caches;

/// <summary>
/// Aggregate built by the UI from current checkbox state. Holds two <see cref="CleanPlan"/>
/// instances so the UI can toggle fast-mode without rebuilding the selection.
/// </summary>
/// <param name="UserPlan">Plan with every selected item.</param>
/// <param name="UserPlanRecycleOnly">Same selection but every item is forced to <see cref="DeleteMethod.Recycle"/>.</param>
/// <param name="DefaultMethod">Default delete mode; the UI passes its toggle state here.</param>
/// <param name="AdminRequest">Items that need admin rights, if any.</param>
/// <param name="RecycleBinDrives">Drives whose Recycle Bin is selected.</param>
/// <param name="InfoOnly">Findings listed for information only, never sent into the cleaner.</param>
/// <param name="ProcessesToClose">Names the cleaner must close before deletion.</param>
/// <param name="TotalEstimatedBytes">Sum of estimated bytes across every selected item.</param>
/// <param name="Notes">Plain-text notes shown under the action bar (e.g. "Recycle Bin selected: 2 drives, 1.4 GB.").</param>
public sealed record CacheSelection(
    CleanPlan UserPlan,
    CleanPlan UserPlanRecycleOnly,
    DeleteMethod DefaultMethod,
    AdminCleanRequest AdminRequest,
    IReadOnlyList<string> RecycleBinDrives,
    IReadOnlyList<CacheFinding> InfoOnly,
    IReadOnlyList<string> ProcessesToClose,
    long TotalEstimatedBytes,
    IReadOnlyList<string> Notes)
{
    /// <summary>Structured selection notes rendered by dashboard and review surfaces with accessible styling.</summary>
    public IReadOnlyList<SelectionNote> NoteItems { get; init; } = System.Array.Empty<SelectionNote>();
}
