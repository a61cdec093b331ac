/*
 * Writes each startup switch to the history journal as one operation holding a single action, or
 * drops it when history is unavailable. The null journal drops everything.
 */
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>What one startup switch asked for and how it ended.</summary>
public sealed record StartupActionEntry(string Title, string Path, bool Success, string? Error);

public sealed class JournalStartupActionJournal : IStartupActionJournal
{
    private readonly JournalRepository _journal;
    private readonly HistoryStatus _status;
    public const string Kind = "startup-toggle";

    public JournalStartupActionJournal(JournalRepository journal, HistoryStatus status)
    {
        _journal = journal;
        _status = status;
    }

    public void Record(StartupActionEntry entry)
    {
        // Without history, nothing is written and no error is raised.
        if (!_status.IsAvailable) return;
        try
        {
            var now = DateTime.UtcNow;
            var operation = _journal.BeginOperation(Kind, entry.Title, 0, now);
            // A null path is logged as an empty string; the same timestamp serves the operation
            // and its action.
            _journal.LogAction(operation, entry.Path ?? "", 0, "startup-approved", entry.Success, entry.Error, now);
            _journal.EndOperation(operation, null, null);
        }
        // A failed write of history must never undo or obscure the toggle result.
        catch (Exception) { }
    }
}

public sealed class NullStartupActionJournal : IStartupActionJournal
{
    public void Record(StartupActionEntry entry) { }
}
