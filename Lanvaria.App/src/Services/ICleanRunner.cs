using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.App.Services
{
    /// <summary>
    /// Exécution des opérations de nettoyage. Avant suppression, la
    /// fonction <c>beforeItem</c> peut refuser des entrées.
    /// </summary>
    public interface ICleanRunner
    {
        /// <summary>Exécution simple du plan.</summary>
        Task<CleanReport> ExecuteAsync(CleanPlan plan, IProgress<double>? progress,
                                       CancellationToken ct);

        /// <summary>
        /// Exécution avec revalidation juste avant suppression : <paramref name="beforeItem"/>
        /// examine chaque entrée encore acceptée — un processus démarré entre la planification
        /// et l'exécution est alors reconnu. Une entrée devenue refusée part dans le rapport avec
        /// son motif ; une vérification qui échoue la laisse en place ; le reste du plan
        /// s'exécute. Le déroulement est celui de
        /// <see cref="ExecuteAsync(CleanPlan, IProgress{double}, CancellationToken)"/>.
        /// </summary>
        Task<CleanReport> ExecuteAsync(CleanPlan plan,
                                       Func<CleanItem, string?> beforeItem,
                                       IProgress<double>? progress,
                                       CancellationToken ct)
        {
            // Items already refused keep their reason and are not checked again. beforeItem runs
            // once per accepted item, in plan order, and ToList makes every check finish before
            // execution begins.
            List<CleanItem> items = plan.Items
                .Select(item => item.Refusal is null && Check(item) is { } refusal
                    ? item with { Refusal = refusal }
                    : item)
                .ToList();
            // A copy of the plan carries the new list, and the caller's plan is left unchanged.
            return ExecuteAsync(plan with { Items = items }, progress, ct);

            string? Check(CleanItem item)
            {
                try
                {
                    // Null keeps the item; any string becomes its refusal reason.
                    return beforeItem(item);
                }
                catch (Exception)
                {
                    // Any exception refuses only this item instead of aborting the whole plan.
                    return "Vérification impossible juste avant la suppression : laissé en place.";
                }
            }
        }
    }

    /// <summary>
    /// Branche réelle de l'exécution : délègue au moteur Core.
    /// </summary>
    public sealed class ExecutorCleanRunner : ICleanRunner
    {
        private readonly CleanExecutor _executor;

        public ExecutorCleanRunner(CleanExecutor executor) => _executor = executor;

        public Task<CleanReport> ExecuteAsync(CleanPlan plan, IProgress<double>? progress,
                                              CancellationToken ct) =>
            _executor.ExecuteAsync(plan, progress, ct);

        /// <summary>
        /// This forwards to the executor's own overload, not the interface default, so the executor
        /// decides how the per-item check runs.
        /// </summary>
        public Task<CleanReport> ExecuteAsync(CleanPlan plan, Func<CleanItem, string?> beforeItem,
                                              IProgress<double>? progress, CancellationToken ct) =>
            _executor.ExecuteAsync(plan, beforeItem, progress, ct);
    }
}
