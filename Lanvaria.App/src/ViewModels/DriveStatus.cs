using Lanvaria.Core.Drives;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Libellé et état de santé réunis d'un disque.
/// </summary>
public static class DriveStatus
{
    /// <summary>
    /// Drive.Health must match these labels exactly. Any other text from a known health counts as
    /// Normal.
    /// </summary>
    private const string WarningLabel = "Avertissement";
    private const string FailingLabel = "Défaillant";
    private const string UnknownKind = "Inconnu";

    /// <summary>L'état catégorisé, depuis le détail et non depuis le libellé (C61).</summary>
    public static HealthState Health(DriveCard d) => !d.HealthKnown
        ? HealthState.Unknown
        : d.Health switch
        {
            WarningLabel => HealthState.Warning,
            FailingLabel => HealthState.Failing,
            _ => HealthState.Normal,
        };

    /// <summary>
    /// The trim runs after joining, so an empty label leaves "(C:)" with no leading space.
    /// </summary>
    public static string Title(DriveCard d) => ((d.Label ?? "").Trim() + " (" + d.Root.TrimEnd('\\') + ")").Trim();

    public static string Kind(DriveCard d) => d.Kind == UnknownKind ? "Type inconnu" : d.Kind;
}
