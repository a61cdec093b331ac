using System.Diagnostics;

namespace Lanvaria.App.Elevation;

/// <summary>Point de lancement du processus élevé, remplaçable en test.</summary>
public interface IElevatedProcessStarter
{
    /// <summary>
    /// Lance le processus décrit par <paramref name="psi"/> (verbe « runas »). Un refus UAC
    /// lève une <see cref="System.ComponentModel.Win32Exception"/> de code 1223.
    /// </summary>
    IElevatedProcess Start(ProcessStartInfo psi);
}

/// <summary>Un processus élevé lancé, dont on attend le code de sortie sans jamais le tuer.</summary>
public interface IElevatedProcess : IDisposable
{
    /// <summary>Attend la fin du processus et rend son code de sortie.</summary>
    Task<int> WaitForExitAsync(CancellationToken ct);
}
