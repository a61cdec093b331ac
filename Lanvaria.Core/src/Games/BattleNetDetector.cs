using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// <summary>
/// Detects the games installed through Battle.net (read-only): the installed programs whose
/// uninstall command goes through Battle.net's uninstaller, or published by Blizzard, except
/// Battle.net itself.
/// </summary>
public sealed class BattleNetDetector(InstalledProgramsProvider programs) : IGameDetector
{
    public Launcher Launcher => Launcher.BattleNet;

    public GameDetectionResult Detect()
    {
        var warnings = new List<string>();
        var notes = new List<string>();
        var games = new List<InstalledGame>();
        try
        {
            GameDetectorSupport.ProgramsOrWarn(programs, "un jeu Battle.net a pu être manqué.", warnings, out var entries);
            foreach (var program in entries)
            {
                // Either test is enough: a Blizzard-published program counts even if its
                // uninstaller is not Battle.net's.
                var viaBattleNet = program.UninstallString?.Contains("Battle.net", StringComparison.OrdinalIgnoreCase) == true
                                   || program.Publisher?.Contains("Blizzard", StringComparison.OrdinalIgnoreCase) == true;
                // Entries without a display name are skipped, and so is any name containing
                // Battle.net, which keeps the launcher itself out.
                if (!viaBattleNet || string.IsNullOrWhiteSpace(program.DisplayName)
                    || program.DisplayName.Contains("Battle.net", StringComparison.OrdinalIgnoreCase))
                    continue;

                var name = program.DisplayName.Trim();
                // Only the declared folder: the uninstaller lives in Battle.net's own folder.
                var folder = GameDetectorSupport.NormalizeFolder(program.InstallLocation);
                if (folder is null)
                    notes.Add($"Le dossier de « {name} » n'est pas connu : la clé de désinstallation n'en donne pas.");
                else if (GameDetectorSupport.StaleNote(Launcher.BattleNet, name, folder) is { } stale)
                    notes.Add(stale);

                // The id is "battlenet:" plus the uninstall key name, keeping it apart from other
                // launchers' ids. A missing size is reported as 0.
                games.Add(new InstalledGame(
                    "battlenet:" + program.KeyName,
                    name,
                    Launcher.BattleNet,
                    folder ?? "",
                    program.EstimatedSizeBytes ?? 0,
                    null,
                    LastPlayedSource.Inconnu,
                    string.IsNullOrWhiteSpace(program.UninstallString)
                        ? GameDetectorSupport.SettingsFallback()
                        : new UninstallAction("command", program.UninstallString.Trim()))
                { AppId = program.KeyName });
            }
        }
        catch (Exception)
        {
            // Games added before the failure are kept and still returned; the warning marks the
            // list as partial.
            warnings.Add("Les jeux Battle.net n'ont pas pu être lus en entier.");
        }
        return GameDetectorSupport.Finish(games, warnings, notes);
    }
}
