using Lanvaria.App.ViewModels;
using Lanvaria.Core.Games;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>Enregistre une tentative de désinstallation dans l'historique.</summary>
/// <remarks>Mime <c>JournalActionJournal</c> : rien à journaliser quand la base est
/// indisponible, pas de faux succès (Principle 9).</remarks>
public sealed class JournalGameActionJournal : IGameActionJournal
{
    public const string Kind = "game-uninstall";

    private readonly JournalRepository _journal;
    private readonly HistoryStatus _status;

    public JournalGameActionJournal(JournalRepository journal, HistoryStatus status)
    {
        _journal = journal;
        _status = status;
    }

    public void Record(GameActionEntry entry)
    {
        // With history unavailable, the attempt is dropped without any error.
        if (!_status.IsAvailable) return;
        try
        {
            var now = DateTime.UtcNow;
            // A negative size is clamped to 0 for the operation total, but the action keeps the
            // raw value. Both entries share one timestamp.
            var id = _journal.BeginOperation(Kind, entry.Title, Math.Max(0L, entry.SizeBytes), now);
            _journal.LogAction(id, entry.Path ?? "", entry.SizeBytes, entry.Action, entry.Success, entry.Error, now);
            _journal.EndOperation(id, null, null);
        }
        catch (Exception)
        {
            // Journaliser ne bloque pas la désinstallation elle-même — l'OS l'a
            // déjà acceptée, la perte d'entrée n'annule rien.
        }
    }
}

/// <summary>Le dialogue de confirmation branché sur la vue.</summary>
public sealed class GameUninstallDialogService : IGameUninstallDialogService
{
    public Task<bool> ConfirmAsync(GameUninstallConfirmViewModel dialog)
    {
        var win = new Dialogs.GameUninstallDialog(dialog)
        {
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        // ShowDialog blocks until the window closes, so IsConfirmed is final when read. Owner is
        // null when there is no main window.
        win.ShowDialog();
        return Task.FromResult(dialog.IsConfirmed);
    }
}
