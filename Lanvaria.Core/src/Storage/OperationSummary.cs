namespace Lanvaria.Core.Storage;

/// <summary>
/// Une opération du journal et ses totaux : entrées réussies, verrouillées, en échec, et octets
/// supprimés (les actions de <see cref="JournalActions"/> n'y comptent pas). Espace libre null = non mesuré.
/// </summary>
public sealed record OperationSummary(
    long Id, string Kind, string Title, DateTime StartedUtc, long EstimatedBytes,
    long? FreeBefore, long? FreeAfter,
    int SuccessCount, int LockedCount, int FailedCount, long SuccessBytes);
