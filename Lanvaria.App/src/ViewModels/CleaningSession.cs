/*
 * Defines the data shapes for cleaning plans and leftover previews. Internal records describe plan
 * items and plan settings. A token captures a scan's generation and the paths it found. Public
 * preview records pair that token with the items to show.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lanvaria.Core.Cleaning;
using Lanvaria.App.Services;
using System.IO;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Has the same fields as LeftoverPreviewItem, plus an optional Group that is set at init.
/// </summary>
internal sealed record PlanDisplayItem(
    string Path, long Size, string Secondary,
    IReadOnlyList<string> Warnings, bool MayHoldPersonalData,
    bool IsPartial = false, bool ScoredUnderIncompleteList = false)
{
    public string? Group { get; init; }
}

internal sealed record PlanSpec(
    string Kind, string Title, string ItemNoun,
    IReadOnlyList<PlanDisplayItem> Items, Func<string, string> Check, Func<bool> IsCurrent)
{
    public bool Files { get; init; }
    public Func<string, string>? BeforeItem { get; init; }
    public string RecycleExplanation { get; init; }
    public string? RecycleTitle { get; init; }
}

public sealed class LeftoverScanToken
{
    /// <summary>
    /// Paths are compared ignoring case and stored as passed in; Contains normalizes only the path
    /// being looked up.
    /// </summary>
    readonly HashSet<string> _paths;

    internal LeftoverScanToken(int generation, IEnumerable<string> paths)
    {
        Generation = generation; _paths = new(paths, StringComparer.OrdinalIgnoreCase);
    }

    internal int Generation { get; }
    public int Count => _paths.Count;

    internal bool Contains(string path) =>
        _paths.Contains(CleaningSession.NormalizeLeftoverPath(path));
}

public sealed record LeftoverPreviewItem(
    string Path, long Size, string Secondary,
    IReadOnlyList<string> Warnings, bool MayHoldPersonalData,
    bool IsPartial = false, bool ScoredUnderIncompleteList = false);

public sealed record LeftoverPreviewRequest(LeftoverScanToken Token, IReadOnlyList<LeftoverPreviewItem> Items);
