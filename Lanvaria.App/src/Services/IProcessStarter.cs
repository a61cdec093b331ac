using System.Diagnostics;

namespace Lanvaria.App.Services;

/// <summary>Démarre un processus ou ouvre un fichier ; remplaçable dans les tests.</summary>
public interface IProcessStarter
{
    void Start(ProcessStartInfo info);

    bool FileExists(string path);
}
