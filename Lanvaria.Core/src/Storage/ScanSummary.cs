namespace Lanvaria.Core.Storage;

/// <summary>
/// Résumé d'un scan : dossier racine, début, espace occupé et libre, nombre de fichiers.
/// </summary>
public sealed record ScanSummary(long Id, string Root, DateTime StartedUtc, long UsedBytes, long FreeBytes, long FileCount);
