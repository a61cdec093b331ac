namespace Lanvaria.Core.Checkup;

/// <summary>
/// nvidia-smi est livré avec le pilote NVIDIA : dans System32 pour les pilotes DCH récents,
/// dans Program Files\NVIDIA Corporation\NVSMI pour les plus anciens.
/// </summary>
public static class NvidiaSmiLocator
{
    /// <summary>Premier emplacement où l'outil existe, ou null.</summary>
    public static string? Find(Func<string, bool> fileExists)
    {
        var candidates = new[]
        {
            Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe"),
        };
        // A blank system folder yields a bare file name, which is not an install location.
        return candidates.FirstOrDefault(p => Path.IsPathFullyQualified(p) && fileExists(p));
    }
}
