using Lanvaria.App.ViewModels;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>Lit ce qui démarre avec Windows (<see cref="MachineStartupReaderService"/>, ou la démonstration).</summary>
public interface IStartupReaderService
{
    StartupScan Read();
}

/// <summary>Active ou désactive une entrée de l'utilisateur, sans élévation (<see cref="StartupToggleService"/>).</summary>
public interface IStartupToggleService
{
    ToggleResult Set(StartupEntry entry, bool enabled);
}

/// <summary>Issue d'une bascule faite en mode administrateur.</summary>
public enum StartupElevationOutcome
{
    Ok,
    Declined,
    Unknown,
    Failed,
}

/// <summary>
/// Bascule d'une entrée commune à tous les utilisateurs, en mode administrateur
/// (<see cref="LauncherStartupElevation"/>, ou <see cref="DemoStartupElevation"/>).
/// </summary>
public interface IStartupElevation
{
    Task<StartupElevationResult> SetAsync(StartupEntry entry, bool enabled, CancellationToken ct);
}

/// <summary>
/// Montre la confirmation d'une bascule et rend le choix de l'utilisateur
/// (<see cref="StartupConfirmDialogService"/>).
/// </summary>
public interface IStartupConfirmService
{
    Task<bool> ConfirmAsync(StartupConfirmViewModel dialog);
}

/// <summary>Garde la trace de chaque bascule du démarrage (<see cref="JournalStartupActionJournal"/>).</summary>
public interface IStartupActionJournal
{
    void Record(StartupActionEntry entry);
}
