using Lanvaria.Core.Checkup;

namespace Lanvaria.App.Services;

/// <summary>
/// Lance tous les contrôles du check-up. <see cref="MachineCheckupRunner"/> lit l'ordinateur ;
/// chaque résultat est annoncé par <c>progress</c> dès qu'il arrive, puis la liste complète est rendue.
/// </summary>
public interface ICheckupRunner
{
    Task<IReadOnlyList<CheckResult>> RunAllAsync(CancellationToken ct, IProgress<CheckResult>? progress = null);
}
