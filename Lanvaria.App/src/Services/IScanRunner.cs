using Lanvaria.Core.Scan;

namespace Lanvaria.App.Services;

/// <summary>
/// Le moteur d'analyse vu par <see cref="ScanSession"/> : mesure les racines données et rend
/// un résultat par racine ; <paramref name="onRootCompleted"/> est appelé dès qu'une racine est finie.
/// </summary>
public interface IScanRunner
{
    Task<IReadOnlyList<ScanResult>> RunAsync(
        IReadOnlyList<string> roots,
        IReadOnlySet<string> exclusions,
        IProgress<ScanProgress>? progress,
        Action<ScanResult>? onRootCompleted,
        CancellationToken ct);
}
