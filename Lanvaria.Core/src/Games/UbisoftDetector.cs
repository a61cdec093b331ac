/*
 * Lists Ubisoft Connect game IDs from the 32-bit registry view and turns each into an
 * InstalledGame. The folder comes from the ID's InstallDir value, and the name and size from the
 * matching uninstall entry. Failing to list the IDs returns a failed result. An error later keeps
 * the games gathered so far and adds a warning.
 */
using Lanvaria.Core.Common;
using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// <summary>
/// Detects the games installed through Ubisoft Connect (read-only).
/// <para>
/// Each game is a subkey of <c>HKLM\SOFTWARE\Ubisoft\Launcher\Installs</c> (32-bit view) named by
/// its game ID, with its folder in <c>InstallDir</c>. Its name and size come from the
/// <c>Uplay Install &lt;id&gt;</c> uninstall entry, else from the folder name.
/// </para>
/// </summary>
public sealed class UbisoftDetector(IRegistryReader registry, InstalledProgramsProvider programs) : IGameDetector
{
    private const string InstallsKey = @"SOFTWARE\Ubisoft\Launcher\Installs";

    public Launcher Launcher => Launcher.Ubisoft;

    public GameDetectionResult Detect()
    {
        var warnings = new List<string>();
        var notes = new List<string>();
        var games = new List<InstalledGame>();
        try
        {
            IReadOnlyList<string> ids;
            try
            {
                // If this read throws, the detector reports failure instead of an empty library.
                ids = registry.SubKeyNames(Hive.LocalMachine32, InstallsKey);
            }
            catch (Exception)
            {
                return GameDetectorSupport.Failed(Launcher.Ubisoft, "registre illisible");
            }
            // No Installs key means Ubisoft Connect has nothing installed here.
            if (ids.Count == 0)
                return GameDetectionResult.Empty;

            // The entries are only used below, to look up each game's name and size.
            GameDetectorSupport.ProgramsOrWarn(programs, "le nom d'un jeu Ubisoft peut être celui de son dossier.", warnings, out var entries);

            // Case-insensitive sorting makes the output order independent of the order in which
            // the registry lists keys.
            foreach (var id in ids.OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
            {
                var folder = GameDetectorSupport.NormalizeFolder(
                    registry.GetValue(Hive.LocalMachine32, InstallsKey + @"\" + id, "InstallDir") as string);
                if (folder is null)
                {
                    // A game without a usable folder is skipped but still reported, so it stays
                    // visible.
                    warnings.Add($"Jeu Ubisoft sans dossier d'installation exploitable dans le registre : {id}.");
                    continue;
                }

                // The uninstall key name must equal "Uplay Install <id>" in full, ignoring case.
                // ID 635 matches "Uplay Install 635".
                var entry = entries.FirstOrDefault(p => p.KeyName.Equals("Uplay Install " + id, StringComparison.OrdinalIgnoreCase));
                var name = string.IsNullOrWhiteSpace(entry?.DisplayName) ? GameDetectorSupport.FolderName(folder) : entry.DisplayName.Trim();
                var stale = GameDetectorSupport.StaleNote(Launcher.Ubisoft, name, folder);
                if (stale is not null) notes.Add(stale);

                games.Add(new InstalledGame(
                    "ubisoft:" + id,
                    name,
                    Launcher.Ubisoft,
                    folder,
                    entry?.EstimatedSizeBytes ?? 0,
                    null,
                    LastPlayedSource.Inconnu,
                    id.Length <= 10 && id.All(char.IsAsciiDigit)
                        ? new UninstallAction("uri", "uplay://uninstall/" + id)
                        : GameDetectorSupport.SettingsFallback())
                { AppId = id });
            }
        }
        catch (Exception)
        {
            // This outer catch keeps the games already added, and Finish still builds the result.
            warnings.Add("Les jeux Ubisoft n'ont pas pu être lus en entier.");
        }
        return GameDetectorSupport.Finish(games, warnings, notes);
    }
}
