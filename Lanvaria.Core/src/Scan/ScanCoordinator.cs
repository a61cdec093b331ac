using System.Runtime.ExceptionServices;

namespace Lanvaria.Core.Scan;

public sealed class ScanCoordinator
{
    /// <summary>
    /// Lance les racines en parallele tout en conservant l'ordre de <paramref name="roots"/> dans le resultat.
    /// <paramref name="progress"/> est partage par les analyses.
    /// </summary>
    /// <param name="onRootCompleted">Notification au retour de chaque racine, sans attendre les autres.</param>
    public async Task<IReadOnlyList<ScanResult>> ScanAllAsync(
        IEnumerable<string> roots,
        IReadOnlySet<string> exclusions,
        IProgress<ScanProgress>? progress,
        CancellationToken ct,
        Action<ScanResult>? onRootCompleted = null)
    {
        // La premiere panne annule le jeton commun des autres racines ; seule elle est relancee.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);

        // This is written from several scan tasks at once, hence the lock.
        ExceptionDispatchInfo? firstError = null;
        var gate = new object();

        // ToList starts every scan immediately, each with its own DiskScanner.
        var tasks = roots.Select(async root =>
        {
            try
            {
                var node = await new DiskScanner().ScanAsync(root, exclusions, progress, linked.Token).ConfigureAwait(false);
                // The callback runs on a pool thread. If it throws, the root counts as failed and
                // cancels the others.
                onRootCompleted?.Invoke(node);
                return node;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                lock (gate)
                {
                    // The earliest captured failure wins, and later ones are dropped.
                    firstError ??= ExceptionDispatchInfo.Capture(ex);
                }

                linked.Cancel();
                throw;
            }
        }).ToList();

        try
        {
            // WhenAll returns results in task order, which is the order of roots.
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // Seules les pannes hors annulation alimentent firstError ; a defaut, l'exception d'origine est relancee.
            ExceptionDispatchInfo? first;
            lock (gate)
            {
                first = firstError;
            }

            // The failure is rethrown with its original stack trace.
            first?.Throw();
            throw;
        }
    }
}
