using System.Threading;
using System.Threading.Tasks;
using Lanvaria.App.Elevation;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.App.Services
{
    /// <summary>
    /// Branche réelle du nettoyage élevé : délègue à <see cref="ElevationLauncher"/>.
    /// </summary>
    public sealed class LauncherElevatedCleanRunner : IElevatedCleanRunner
    {
        private readonly ElevationLauncher _launcher;

        public LauncherElevatedCleanRunner(ElevationLauncher launcher) => _launcher = launcher;

        /// <summary>
        /// The title, size estimate and token are forwarded unchanged. The launcher alone handles
        /// elevation.
        /// </summary>
        public Task<ElevatedResult> RunCleanAsync(CleanRequest request, string title,
            long estimatedBytes, CancellationToken ct) =>
            _launcher.RunCleanAsync(request, title, estimatedBytes, ct);

        // Sortie attendue du processus élevé, telle que l'expose le lanceur.
        public Task PendingExit => _launcher.PendingExit;
    }
}
