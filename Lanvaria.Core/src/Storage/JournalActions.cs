namespace Lanvaria.Core.Storage;

/// <summary>
/// Les actions journalisées qui ne sont pas des suppressions (colonne <c>method</c>) : elles ne
/// libèrent rien et restent hors des totaux.
/// </summary>
public static class JournalActions
{
    public const string StartupApproved = "startup-approved";
    public const string SettingsOpened = "settings-opened";
    public const string LauncherOpened = "launcher-opened";
    public const string UninstallerOpened = "uninstaller-opened";

    private static readonly string[] All = [StartupApproved, SettingsOpened, LauncherOpened, UninstallerOpened];

    /// <summary>La liste SQL des actions, pour <c>method NOT IN …</c>.</summary>
    public static readonly string SqlList = "(" + string.Join(", ", All.Select(a => "'" + a + "'")) + ")";

    public static bool IsAction(string? method) => method is not null && All.Contains(method, StringComparer.Ordinal);

    /// <summary>Le libellé montré et exporté.</summary>
    public static string Label(string action) => action switch
    {
        StartupApproved => "Démarrage modifié (StartupApproved)",
        SettingsOpened => "Paramètres Windows ouverts",
        LauncherOpened => "Launcher ouvert",
        UninstallerOpened => "Désinstalleur ouvert",
        _ => action,
    };
}
