using Lanvaria.Core.Cleaning;

namespace Lanvaria.Core.Storage;

/// <summary>
/// Une ligne du journal avec son opération. <see cref="Action"/> est renseignée pour une action qui
/// n'est pas une suppression (<see cref="JournalActions"/>) ; <see cref="UnknownResult"/> marque une
/// opération en mode administrateur sans rapport.
/// </summary>
public sealed record JournalRow(
    long OperationId, string Kind, string Title, DateTime Utc, string Path, long SizeBytes,
    DeleteMethod Method, string? Action, bool Success, bool Locked, string? Error)
{
    public bool UnknownResult { get; init; }

    /// <summary>Depuis les colonnes stockées : <c>method</c> porte la méthode ou l'action.</summary>
    public static JournalRow FromStored(long id, string kind, string title, DateTime utc, string path,
                                        long sizeBytes, string method, bool success, bool locked, string? error)
    {
        var action = JournalActions.IsAction(method) ? method : null;
        var deleteMethod = method == nameof(DeleteMethod.Permanent) ? DeleteMethod.Permanent : DeleteMethod.RecycleBin;
        return new JournalRow(id, kind, title, utc, path, sizeBytes, deleteMethod, action, success, locked, error);
    }
}
