using System.Diagnostics;

namespace Lanvaria.Core.Software;

/// <summary>Les chemins des programmes en cours d'exécution, lus une fois pour toute une passe.</summary>
public static class RunningProcessPaths
{
    /// <summary>
    /// Every process whose image path can be read; the others (protected, another session, gone
    /// since the listing) are counted as uninspected. The Idle and System processes have no image.
    /// </summary>
    public static RunningProcesses Read()
    {
        var paths = new List<string>();
        var uninspected = 0;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (process.Id is 0 or 4)
                {
                    continue;
                }
                try
                {
                    if (process.MainModule?.FileName is { Length: > 0 } path)
                    {
                        paths.Add(path);
                    }
                }
                catch (Exception)
                {
                    uninspected++;
                }
            }
        }
        return new RunningProcesses(paths.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), uninspected);
    }
}
