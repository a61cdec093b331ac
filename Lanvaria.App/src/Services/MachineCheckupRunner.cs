using Lanvaria.Core.Checkup;
using Lanvaria.Core.Common;

namespace Lanvaria.App.Services;

/// <summary>
/// Branche réelle du bilan : les lectures de l'ordinateur (WMI, registre, recherche de mises à
/// jour, commandes externes), faites hors du thread principal — une lecture WMI bloquée ne doit
/// pas figer la fenêtre.
/// </summary>
public sealed class MachineCheckupRunner : ICheckupRunner
{
    /// <summary>
    /// The registry, WMI, process and update-search objects are created on the first run, not at
    /// construction.
    /// </summary>
    private readonly Lazy<CheckupService> _service = new(() => new CheckupService(
        new WindowsRegistryReader(),
        new WmiQuery(),
        new ProcessRunner(),
        new WindowsUpdateSearch()));

    /// <summary>
    /// Task.Run moves even the synchronous part before the first await off the UI thread. The token
    /// only stops a start that is already cancelled.
    /// </summary>
    public Task<IReadOnlyList<Lanvaria.Core.Checkup.CheckResult>> RunAllAsync(
        CancellationToken ct, IProgress<Lanvaria.Core.Checkup.CheckResult>? progress = null) =>
        Task.Run(() => _service.Value.RunAllAsync(ct, progress), ct);
}
