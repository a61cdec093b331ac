using System.Diagnostics;
using System.IO;

namespace Lanvaria.App.Services;

/// <summary>Le verdict d'une tentative d'ouverture : nulle, ou une raison lisible.</summary>
public sealed record SystemToolOutcome(bool Started, string? Error);

/// <summary>
/// Lance une page des Paramètres ou un outil d'administration demandé par le
/// guide, sans jamais devenir un ouvre-tout : la forme la plus dangereuse de ce
/// geste est l'injection, un « exécutable » lu dans la fiche d'un site passé
/// sous les yeux de l'utilisateur.
/// </summary>
public static class SystemTools
{
    /// <summary>La liste des pages et des outils que Lanvaria sait ouvrir — et seulement eux.</summary>
    public static IReadOnlyList<string> Allowed { get; } =
    [
        GameMode, Captures, Graphics, WindowsUpdate, Power,
        DeviceManager, TaskScheduler, SystemInformation
    ];

    // Les pages appartiennent au protocole documenté des Paramètres ; les outils,
    // aux gestionnaires intégrés, lancés par leur chemin système et jamais par leur
    // nom — le nom se résout dans le répertoire courant avant le PATH.
    public const string GameMode = "ms-settings:gaming-gamemode";
    public const string Captures = "ms-settings:gaming-gamedvr";
    public const string Graphics = "ms-settings:display-advancedgraphics";
    public const string WindowsUpdate = "ms-settings:windowsupdate";
    public const string Power = "ms-settings:powersleep";
    public const string DeviceManager = "devmgmt.msc";
    public const string TaskScheduler = "taskschd.msc";
    public const string SystemInformation = "msinfo32";

    /// <summary>Cible autorisée ? La correspondance est exacte, jamais par préfixe ni par sous-chaîne.</summary>
    public static bool IsAllowed(string target)
        => target is not null && Allowed.Contains(target, StringComparer.Ordinal);

    /// <summary>Le libellé du bouton : ce que l'utilisateur va rencontrer.</summary>
    public static string Label(string target) => target switch
    {
        GameMode => "Ouvrir les paramètres du Mode Jeu",
        Captures => "Ouvrir les paramètres des captures",
        Graphics => "Ouvrir les paramètres graphiques",
        WindowsUpdate => "Ouvrir Windows Update",
        Power => "Ouvrir les paramètres d'alimentation",
        DeviceManager => "Ouvrir le Gestionnaire de périphériques",
        TaskScheduler => "Ouvrir le Planificateur de tâches",
        SystemInformation => "Ouvrir Informations système",
        _ => "Ouvrir"
    };
}

/// <summary>Le raccord réel : <see cref="Process.Start"/>, les outils lancés depuis le répertoire système.</summary>
public sealed class SystemToolLauncher : ISystemToolLauncher
{
    /// <summary>
    /// Returned for any target outside the allow-list, including null.
    /// </summary>
    public const string Refused = "Lanvaria n'ouvre que quelques pages des Paramètres et outils de Windows : celle-ci n'en fait pas partie.";
    private readonly IProcessStarter _starter;
    private readonly string _system;

    public SystemToolLauncher(IProcessStarter? starter = null, string? systemDirectory = null)
    {
        _starter = starter ?? new SystemProcessStarter();
        _system = systemDirectory ?? Environment.SystemDirectory;
    }

    public SystemToolOutcome Open(string target)
    {
        // This check runs first and rejects null. The StartsWith calls below are therefore never
        // reached with null.
        if (!SystemTools.IsAllowed(target))
        {
            return new SystemToolOutcome(false, Refused);
        }
        try
        {
            _starter.Start(StartInfo(target));
            return new SystemToolOutcome(true, null);
        }
        catch (Exception)
        {
            // Exception details are dropped. Only the scheme decides which hint the user gets.
            return new SystemToolOutcome(false, target.StartsWith("ms-settings:", StringComparison.Ordinal)
                ? "Windows n'a pas pu ouvrir Paramètres. Ouvre-les avec Windows + I."
                : "Windows n'a pas pu ouvrir cet outil. Cherche-le dans le menu Démarrer.");
        }
    }

    /// <summary>
    /// The ms-settings branch returns before the lines below run. Settings URIs keep shell
    /// execution on and get no environment override.
    /// </summary>
    private ProcessStartInfo StartInfo(string target)
    {
        if (target.StartsWith("ms-settings:", StringComparison.Ordinal))
        {
            // Les pages des Paramètres s'ouvrent par le shell, via le protocole `ms-settings:`.
            return new ProcessStartInfo(target) { UseShellExecute = true };
        }
        // Any new allowed tool needs a case here. Otherwise this throw is caught in Open and
        // reported as a tool that could not open.
        ProcessStartInfo info = target switch
        {
            // Les deux outils console : la console hôte du système, dans le
            // répertoire système, et l'outil en argument. Le guillemetage de
            // l'argument est sûr : la cible est déjà validée contre la liste.
            SystemTools.DeviceManager or SystemTools.TaskScheduler => new ProcessStartInfo
            {
                FileName = Path.Combine(_system, "mmc.exe"),
                Arguments = $"\"{Path.Combine(_system, target)}\""
            },
            SystemTools.SystemInformation => new ProcessStartInfo { FileName = Path.Combine(_system, "msinfo32.exe") },
            _ => throw new InvalidOperationException("Cible non prévue.")
        };
        // Shell execution must be off to set Environment, and so that FileName is started as the
        // exact system path.
        info.UseShellExecute = false;
        info.WorkingDirectory = _system;
        // The Environment dictionary starts as a copy of this process's environment. The child
        // inherits everything else unchanged.
        info.Environment["__COMPAT_LAYER"] = "RunAsInvoker"; // aucune élévation demandée
        return info;
    }
}
