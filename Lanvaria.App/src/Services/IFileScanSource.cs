using Lanvaria.Core.Scan;

namespace Lanvaria.App.Services;

/// <summary>Les résultats d'analyse des disques que lisent les pages de fichiers.</summary>
public interface IFileScanSource
{
    IReadOnlyList<ScanResult> Results { get; }

    bool IsScanning { get; }

    /// <summary>Levé au début d'une analyse et à chaque nouveau résultat.</summary>
    event EventHandler? Changed;
}
