/*
 * Declares four check states and a cancellable, time-limited asynchronous search interface.
 */
namespace Lanvaria.Core.Checkup;

public enum CheckState { Ok, Conseil, Attention, Inconnu }

public interface IPendingUpdates
{
    Task<IReadOnlyList<string>> SearchAsync(TimeSpan timeout, CancellationToken ct);
}
