namespace Lanvaria.App.ViewModels;

/// <summary>
/// Calculs partagés par les vues qui montrent l'avancement d'un disque.
/// </summary>
public static class DriveProgress
{
    /// <summary>
    /// Part de l'espace utilisé déjà parcourue, bornée à 100 %.
    /// Un parcours plus grand que l'espace utilisé a déjà été vu (disque actif pendant l'analyse).
    /// </summary>
    public static double Percent(long scannedBytes, long usedBytes)
    {
        // Zero or negative inputs give 0, so an unknown used size never divides.
        if (usedBytes <= 0 || scannedBytes <= 0)
            return 0;
        return Math.Min(100, scannedBytes * 100d / usedBytes);
    }
}
