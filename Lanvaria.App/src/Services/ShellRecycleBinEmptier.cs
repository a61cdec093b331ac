/*
 * Defines how the Recycle Bin is emptied for a list of drive roots, with one real implementation
 * that passes the roots and cancellation token unchanged to RecycleBinCleaner and returns its
 * CleanReport.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.App.Services
{
    /// <summary>
    /// Vidage de la Corbeille des lecteurs indiqués.
    /// </summary>
    public interface IRecycleBinEmptier
    {
        Task<CleanReport> EmptyAsync(IReadOnlyList<string> driveRoots, CancellationToken ct);
    }

    /// <summary>Branche réelle : délégué à <see cref="RecycleBinCleaner"/>.</summary>
    public sealed class ShellRecycleBinEmptier : IRecycleBinEmptier
    {
        private readonly RecycleBinCleaner _cleaner;

        public ShellRecycleBinEmptier(RecycleBinCleaner cleaner) => _cleaner = cleaner;

        /// <summary>
        /// The roots are not checked here, so an empty or duplicate list reaches the cleaner as it
        /// is.
        /// </summary>
        public Task<CleanReport> EmptyAsync(IReadOnlyList<string> driveRoots,
            CancellationToken ct) => _cleaner.EmptyRecycleBinAsync(driveRoots, ct);
    }
}
