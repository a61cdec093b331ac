using Lanvaria.Core.Software;

namespace Lanvaria.App.Services;

/// <summary>Recherche des restes de logiciels ; ne supprime rien.</summary>
public interface ILeftoverScanService
{
    /// <summary>Analyse les dossiers candidats ; l'annulation lève <see cref="OperationCanceledException"/>.</summary>
    Task<LeftoverResult> ScanAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct);

    /// <summary>Pourquoi ce dossier a été rattaché, écarté ou proposé ; null si rien n'est connu de lui.</summary>
    FolderExplanation? Explain(string path);
}
