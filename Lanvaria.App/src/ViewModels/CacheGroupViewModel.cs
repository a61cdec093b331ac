using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// One collapsible category block of the Cache section.
/// </summary>
/// <remarks>
/// Rows that would clean something are listed largest first; empty caches are kept apart
/// in a subgroup that is collapsed by default.
/// </remarks>
public sealed partial class CacheGroupViewModel : ObservableObject
{
    public string Category { get; }
    public IReadOnlyList<CacheRowViewModel> Rows { get; }
    /// <summary>Empty caches: clean nothing, hidden by default.</summary>
    public IReadOnlyList<CacheRowViewModel> EmptyRows { get; }
    /// <summary>
    /// A group whose caches are all empty has HasRows false but still lists them in EmptyRows.
    /// </summary>
    public bool HasRows => Rows.Count > 0;
    /// <summary>Whether the block is expanded.</summary>
    [ObservableProperty]
    private bool _isExpanded = true;

    /// <summary>Whether the empty-cache subgroup is expanded; <c>false</c> by default.</summary>
    [ObservableProperty]
    private bool _isEmptyExpanded;

    /// <summary>There are empty caches to show in the subgroup.</summary>
    public bool HasEmptyRows => EmptyRows.Count > 0;

    /// <summary>Sum of the sizes of the non-empty rows, informational rows excluded.</summary>
    public long Subtotal { get; }
    /// <summary>The header tally; a dash for a group without non-empty rows.</summary>
    public string SubtotalText => Rows.Count == 0 ? "-" : ByteFormat.Format(Subtotal);
    /// <summary>Label of the empty-cache toggle.</summary>
    public string EmptyHeader => $"Rien à nettoyer ({EmptyRows.Count})";
    /// <summary>Accessible name of the group header.</summary>
    public string HeaderName => $"{Category}, {SubtotalText}";
    /// <summary>Expands or collapses the block.</summary>
    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;
    /// <summary>Expands or collapses the empty-cache subgroup.</summary>
    [RelayCommand]
    private void ToggleEmpty() => IsEmptyExpanded = !IsEmptyExpanded;
    public CacheGroupViewModel(string category, IReadOnlyList<CacheRowViewModel> rows)
    {
        Category = category;
        // Order is fixed here. Sizes 5, 12 and an empty cache give Rows 12, 5.
        Rows = rows.Where(r => !r.IsEmpty).OrderByDescending(r => r.Size).ToList();
        // Empty rows keep their input order.
        EmptyRows = rows.Where(r => r.IsEmpty).ToList();
        // Info-only rows are listed in Rows but add nothing to the subtotal. Rows of 10 MB and 4
        // MB info-only give 10 MB.
        Subtotal = Saturating.Sum(Rows.Where(r => !r.IsInfoOnly).Select(r => r.Size));
    }
}
