namespace Lanvaria.Core.Software;

/// <summary>
/// Les plafonds d'une passe de détection des restes : nombre d'entrées, durée, parallélisme du
/// moteur, taille de sa file et borne personnelle.
/// </summary>
public sealed record LeftoverScanLimits
{
    /// <summary>
    /// These defaults hold unless an initializer or with-expression sets a value. Nothing here
    /// range-checks them, so zero or negatives pass through.
    /// </summary>
    public int MaxEntries { get; init; } = 200_000;

    public TimeSpan MaxDuration { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Parallélisme borné du moteur pendant la détection.
    /// </summary>
    public int Parallelism { get; init; } = 4;

    /// <summary>
    /// Le plafond de la file du moteur lui-même.
    /// </summary>
    public int TopLevelCap { get; init; } = 500;

    public int PersonalBound { get; init; } = 20_000;
}
