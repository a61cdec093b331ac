using System.Diagnostics;
using System.IO;

namespace Lanvaria.App.Services;

/// <summary>Le lancement réel : un fichier s'ouvre, un processus démarre.</summary>
/// <remarks>Aucune logique d'éligibilité — elle vit dans
/// <see cref="GameUninstallLauncher"/>, testée sans démarrer rien.</remarks>
public sealed class SystemProcessStarter : IProcessStarter
{
    public void Start(ProcessStartInfo info)
    {
        // The handle is disposed at once and the started process is not awaited. A shell-opened
        // URI can yield no Process.
        using var process = Process.Start(info);
    }

    public bool FileExists(string path) => File.Exists(path);
}
