using System.Collections.Generic;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>Status of the operation history store for the <c>Historique</c> page.</summary>
public sealed class HistoryStatus
{
    /// <summary>True when the store could be opened and the history is usable.</summary>
    public bool IsAvailable => Error is null;

    /// <summary>Why the store could not be opened, or null when it is available.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// One operation of the <c>Historique</c> page: its summary, and the cleaning
/// <see cref="Methods"/> of its deletions.
/// </summary>
public sealed record HistoryOperation(
    OperationSummary Summary,
    IReadOnlyList<DeleteMethod> Methods);
