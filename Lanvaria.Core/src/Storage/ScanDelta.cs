namespace Lanvaria.Core.Storage;

/// <summary>
/// Variation d'espace occupé entre deux scans d'un même dossier racine.
/// Positif = le dossier a grossi.
/// </summary>
public sealed record ScanDelta(long UsedDeltaBytes, DateTime PreviousUtc);
