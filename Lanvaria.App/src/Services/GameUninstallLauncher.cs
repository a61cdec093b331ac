using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Lanvaria.Core.Games;

namespace Lanvaria.App.Services;

/// <summary>
/// Ouvre le désinstalleur d'un jeu.
/// </summary>
/// <remarks>
/// <para>Lanvaria ne supprime jamais un dossier de jeu lui-même : il ouvre la voie
/// officielle (Steam, Epic, Ubisoft Connect, désinstalleur fourni par l'éditeur),
/// et quand rien de fiable n'existe il renvoie à
/// Paramètres &gt; Applications &gt; Applications installées plutôt que de
/// deviner.</para>
/// <para>Une URI hors des formes connues ou une commande que
/// <c>UninstallCommand</c> ne valide pas n'est jamais lancée : Applications
/// installées s'ouvre à la place.</para>
/// </remarks>
public sealed class GameUninstallLauncher : IGameUninstallLauncher
{
    /// <summary>La page Applications installées des Paramètres Windows.</summary>
    public const string SettingsUri = "ms-settings:appsfeatures";

    /// <summary>Ce que le bouton dit quand aucune voie connue n'existe pour le jeu.</summary>
    public const string SettingsText =
        "Windows va ouvrir Applications installées : cherche le jeu dans la liste.";

    /// <summary>Ce que le bouton dit quand le désinstalleur indiqué par Windows existe.</summary>
    public const string ExecutableText =
        "Le désinstalleur officiel va s'ouvrir.";

    /// <summary>
    /// Ce que le bouton dit quand le désinstalleur indiqué par Windows est
    /// introuvable : le repli est annoncé avant le clic.
    /// </summary>
    public const string MissingExecutableText =
        "Le désinstalleur indiqué pour ce jeu est introuvable : "
        + "Windows va ouvrir Applications installées, cherche le jeu dans la liste.";

    public const string EpicText =
        "Epic Games Launcher va s'ouvrir sur ta bibliothèque : "
        + "clique sur les trois points du jeu, puis « Désinstaller ».";

    /// <summary>La raison affichée quand l'OS refuse d'élever le processus.</summary>
    public const string ElevationReason =
        "Le désinstalleur de ce jeu demande les droits d'administrateur : "
        + "Applications installées s'ouvre à la place, Windows te demandera confirmation.";

    /// <summary>
    /// ERROR_ELEVATION_REQUIRED is what a direct start (without the shell) of an exe needing admin
    /// rights fails with.
    /// </summary>
    private const int ErrorElevationRequired = 740;

    private readonly IProcessStarter _starter;

    public GameUninstallLauncher(IProcessStarter? starter = null)
    {
        // When no starter is injected, real files and processes are used.
        _starter = starter ?? new SystemProcessStarter();
    }

    // Les formes d'URI admises : un identifiant de 1 à 10 chiffres pour Steam
    // et Ubisoft Connect, l'URI fixe de la bibliothèque Epic et celle des
    // Paramètres. Blancs, caractères de contrôle et guillemets sont refusés.
    private enum UriShape { None, Steam, Uplay, Epic, Settings }

    private static UriShape ShapeOf(string target)
    {
        // Rejecting whitespace, control characters and quotes first also covers a trailing
        // newline. The `$` anchor in the patterns below would otherwise accept a trailing newline.
        if (string.IsNullOrEmpty(target)
            || target.Any(c => char.IsControl(c) || char.IsWhiteSpace(c) || c is '"' or '\''))
            return UriShape.None;
        if (SteamUninstall.IsMatch(target)) return UriShape.Steam;
        if (UplayUninstall.IsMatch(target)) return UriShape.Uplay;
        if (string.Equals(target, "com.epicgames.launcher://store/library", StringComparison.Ordinal))
            return UriShape.Epic;
        if (string.Equals(target, SettingsUri, StringComparison.Ordinal))
            return UriShape.Settings;
        return UriShape.None;
    }

    private static readonly System.Text.RegularExpressions.Regex SteamUninstall = new(
            "^steam://uninstall/[0-9]{1,10}$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private static readonly System.Text.RegularExpressions.Regex UplayUninstall = new(
            "^uplay://uninstall/[0-9]{1,10}$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>Vrai si l'URI passe — l'ensemble exact des quatre suites que cette voie connaît.</summary>
    public static bool IsAllowedUri(string target) => ShapeOf(target) != UriShape.None;

    /// <summary>
    /// Ce qui sera ouvert pour un jeu donné, affiché avant le clic — jamais de
    /// surprise sur la nature de l'ouverture (Principle 9).
    /// </summary>
    public string Describe(UninstallAction? action, Launcher? launcher)
        => Describe(action, launcher, target => _starter.FileExists(target));

    /// <summary>
    /// La même description, avec le test d'existence du fichier injecté : un
    /// désinstalleur introuvable annonce le repli vers Applications installées.
    /// </summary>
    public static string Describe(UninstallAction? action, Launcher? launcher, Func<string, bool> fileExists)
    {
        // A "uri" pointing at Settings, an unparsable command, an unknown kind and a null action
        // all describe the Settings page. This matches what Launch opens for them.
        return action?.Kind switch
        {
            "uri" when ShapeOf(action.Target!) == UriShape.Steam =>
                "Steam va s'ouvrir et te demander confirmation.",
            "uri" when ShapeOf(action.Target!) == UriShape.Uplay =>
                "Ubisoft Connect va s'ouvrir et te demander confirmation.",
            "uri" when ShapeOf(action.Target!) == UriShape.Epic => EpicText,
            "command" when UninstallCommand.TryParse(action.Target!, out var exe, out _) =>
                Exists(fileExists, exe) ? ExecutableText : MissingExecutableText,
            _ => SettingsText,
        };
    }

    /// <summary>Un test d'existence qui échoue vaut un fichier absent.</summary>
    private static bool Exists(Func<string, bool> fileExists, string path)
    {
        // Any exception counts as "absent", so the text announces the fallback instead of
        // promising the uninstaller.
        try { return fileExists(path); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Ouvre le désinstalleur. Un processus externe peut échouer après le
    /// lancement (fichier disparu, application bloquée) : la vue reflète que la
    /// désinstallation est partie, pas qu'elle a abouti.
    /// </summary>
    public GameUninstallOutcome Launch(UninstallAction action)
    {
        // Every path ends in OpenSettings, which catches everything, so Launch never throws.
        try
        {
            // A null action falls through to default.
            switch (action?.Kind)
            {
                case "uri":
                    if (!IsAllowedUri(action.Target!))
                        return Fallback("Ce lien de désinstallation n'est pas d'un type reconnu, Lanvaria ne l'ouvre pas.");
                    try
                    {
                        // The shell hands the URI to its registered protocol handler.
                        _starter.Start(new ProcessStartInfo(action.Target!) { UseShellExecute = true });
                        return new GameUninstallOutcome(GameUninstallRoute.Uri, action.Target!, null, null);
                    }
                    catch (Exception ex)
                    {
                        // Any launch failure opens Settings. Only error 740 gets the admin-rights
                        // explanation.
                        return Fallback(IsElevation(ex) ? ElevationReason : "Le launcher n'a pas pu être ouvert.");
                    }

                case "command":
                    if (!UninstallCommand.TryParse(action.Target!, out var exe, out var args))
                        return Fallback("La commande de désinstallation enregistrée pour ce jeu n'est pas sûre à lancer.");
                    // This is checked before starting, so a missing file gets its own reason
                    // rather than a generic launch failure.
                    if (!_starter.FileExists(exe))
                        return Fallback("Le désinstalleur indiqué pour ce jeu est introuvable.");
                    try
                    {
                        // Without the shell, an exe that needs elevation fails with 740 instead of
                        // prompting. That failure is what triggers ElevationReason.
                        _starter.Start(new ProcessStartInfo
                        {
                            FileName = exe,
                            Arguments = args,
                            UseShellExecute = false,
                            // Le dossier d'installation comme répertoire de travail —
                            // un désinstalleur peut charger une DLL adjacente, pas
                            // celle du processus Lanvaria.
                            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                        });
                        return new GameUninstallOutcome(
                            GameUninstallRoute.Executable,
                            exe + (args.Length > 0 ? " " + args : ""),
                            null,
                            null);
                    }
                    catch (Exception ex)
                    {
                        return Fallback(IsElevation(ex) ? ElevationReason : "Le désinstalleur de ce jeu n'a pas pu être lancé.");
                    }

                case "settings":
                    // The explicit Settings route carries no fallback reason. A non-null reason
                    // always marks a fallback.
                    return OpenSettings(null);

                default:
                    return Fallback("Aucune désinstallation connue pour ce jeu.");
            }
        }
        catch (Exception)
        {
            return Fallback("La désinstallation n'a pas pu être préparée.");
        }
    }

    /// <summary>
    /// Un désinstalleur qui demande les droits d'administrateur : Windows
    /// renvoie <c>ERROR_ELEVATION_REQUIRED</c> — Lanvaria ne contourne jamais
    /// l'UAC, il dit pourquoi Windows s'ouvre à la place.
    /// </summary>
    private static bool IsElevation(Exception ex)
        => ex is Win32Exception { NativeErrorCode: ErrorElevationRequired };

    private GameUninstallOutcome Fallback(string reason) => OpenSettings(reason);

    private GameUninstallOutcome OpenSettings(string? reason)
    {
        try
        {
            // Une URI fixe, ouverte par le shell.
            _starter.Start(new ProcessStartInfo(SettingsUri) { UseShellExecute = true });
            return new GameUninstallOutcome(GameUninstallRoute.Settings, SettingsUri, reason, null);
        }
        catch (Exception)
        {
            // Le shell lui-même est absent : pas de faux succès (Principle 9).
            return new GameUninstallOutcome(
                GameUninstallRoute.None,
                "",
                reason,
                "Windows n'a pas pu ouvrir Applications installées : ouvre Paramètres → Applications → Applications installées.");
        }
    }
}
