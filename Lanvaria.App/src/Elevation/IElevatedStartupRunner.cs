using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Elevation;

/// <summary>
/// Bascule élevée d'une entrée de démarrage commune à tous les utilisateurs ; implémentée par
/// <see cref="ElevationLauncher"/>.
/// </summary>
public interface IElevatedStartupRunner
{
    Task<ElevatedResult> RunStartupToggleAsync(StartupEntry entry, bool enabled, CancellationToken ct);
}
