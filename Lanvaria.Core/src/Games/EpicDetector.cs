/*
 * Lists the games installed through the Epic Games Launcher by reading its per-app .item manifests
 * first and then its LauncherInstalled.dat inventory. The two readers share a dictionary keyed
 * "epic:" plus AppName and a case-insensitive set of AppNames already seen, so an app met in a
 * manifest is never re-added from the inventory. Each problem with a file or entry becomes a
 * warning or a note instead of an exception. An unexpected exception ends the scan with one
 * generic warning but keeps the games found so far. The result goes through
 * GameDetectorSupport.Finish. Both paths default to CommonApplicationData locations unless the
 * constructor supplies them.
 */
using System.Text.Json;

namespace Lanvaria.Core.Games;

/// <summary>detects the games installed with the Epic Games Launcher (read-only).
///
/// The launcher keeps one manifest per installed item in
/// <c>%ProgramData%\Epic\EpicGamesLauncher\Data\Manifests\*.item</c> and an inventory
/// of install folders in <c>%ProgramData%\Epic\UnrealEngineLauncher\LauncherInstalled.dat</c>.
///
/// Manifests carry the game's size (<c>InstallSize</c>), its folder and its name
/// (<c>DisplayName</c>, else <c>AppName</c>). Manifests of an extension
/// (<c>MainGameAppName</c> naming another app) and manifests whose <c>AppCategories</c>
/// don't contain <c>games</c> (exact match) are skipped, with a note.
///
/// Entries of <c>LauncherInstalled.dat</c> without a manifest are listed with a name taken
/// from their folder and an unknown size; entries whose <c>NamespaceId</c> is <c>ue</c>
/// (Unreal Engine and its modules) are ignored.
///
/// An unreadable manifest or inventory is skipped with a warning.</summary>
public sealed class EpicDetector(string? manifestsDirectory = null, string? launcherInstalledFile = null) : IGameDetector
{
    /// <summary>the manifests folder (overridable: fixtures).</summary>
    private string? directory = manifestsDirectory;

    /// <summary><c>LauncherInstalled.dat</c> (overridable: fixtures).</summary>
    private string? inventoryFile = launcherInstalledFile;

    /// <summary>Epic's library page.</summary>
    public const string LibraryUri = "com.epicgames.launcher://store/library";

    /// <summary>
    /// Added to the notes only when at least one game was found.
    /// </summary>
    public const string UninstallHint = "Ouvre la bibliothèque Epic : clic droit sur le jeu → Désinstaller.";

    public static string DefaultManifestsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "EpicGamesLauncher", "Data", "Manifests");

    /// <summary>where the launcher lists the install folders it knows about
    /// (<c>InstallationList</c>).</summary>
    public static string DefaultLauncherInstalledFile() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");

    public Launcher Launcher => Launcher.Epic;

    public GameDetectionResult Detect()
    {
        var warnings = new List<string>();
        var notes = new List<string>();
        // Keyed by the "epic:"+AppName id without regard to case. Because of seenApps, neither
        // reader overwrites an id already stored.
        var games = new Dictionary<string, InstalledGame>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Manifests must be read before the inventory: seenApps filled there lets the
            // inventory skip apps a manifest already handled.
            var seenApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ReadManifests(directory ?? DefaultManifestsDirectory(), games, seenApps, warnings, notes);
            ReadLauncherInstalled(inventoryFile ?? DefaultLauncherInstalledFile(), games, seenApps, warnings, notes);
        }
        catch (Exception)
        {
            // Any exception escaping the readers lands here. Games already placed in the
            // dictionary are still returned.
            warnings.Add("Les jeux Epic n'ont pas pu être lus en entier.");
        }
        if (games.Count > 0) notes.Add(UninstallHint);
        return GameDetectorSupport.Finish(games.Values, warnings, notes);
    }

    /// <summary>
    /// Every game gets the same URI action opening the library page, not a per-game command.
    /// </summary>
    private static UninstallAction Uninstall() => new("uri", LibraryUri);

    // ------------------------------------------------------------------
    // Manifests (<dir>\*.item): the installed item, its size, its folder,
    // its name.
    // ------------------------------------------------------------------

    private void ReadManifests(string dir, Dictionary<string, InstalledGame> games,
        HashSet<string> seenApps, List<string> warnings, List<string> notes)
    {
        // A missing folder is silent, whereas an unenumerable one (below) gives a warning.
        if (!Directory.Exists(dir)) return;
        List<string> files;
        try
        {
            // Sorting makes the choice between two manifests of the same app stable: with A.item
            // and B.item for one AppName, A.item is kept.
            files = Directory.EnumerateFiles(dir, "*.item").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception)
        {
            warnings.Add("Dossier des manifestes Epic illisible : " + dir
                + ". Un jeu Epic installé a pu être manqué.");
            return;
        }
        foreach (var file in files)
        {
            var fileName = Path.GetFileName(file);
            JsonElement root;
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(GameDetectorSupport.ReadShared(file), Options);
                root = doc.RootElement;
                // Reuses the catch below, so a root that is not an object is treated like an
                // unreadable file.
                if (root.ValueKind != JsonValueKind.Object) throw new JsonException("pas un objet");
            }
            catch (Exception)
            {
                warnings.Add("Manifeste Epic illisible : " + fileName + ".");
                continue;
            }
            using (doc)
            {
                var appName = Str(root, "AppName");
                if (appName is null)
                {
                    warnings.Add("Manifeste Epic sans identifiant (AppName) : " + fileName + ".");
                    continue;
                }
                // the display name falls back to AppName.
                var name = Str(root, "DisplayName") ?? appName;
                // The app is marked as seen before the extension and category checks. An extension
                // or non-game manifest therefore also stops the inventory from listing that app,
                // and a second manifest for it is noted as a duplicate.
                if (!seenApps.Add(appName))
                {
                    notes.Add($"Il y a deux manifestes Epic pour {appName} (dont {fileName}) : un seul est gardé.");
                    continue;
                }
                var mainGame = Str(root, "MainGameAppName");
                // A MainGameAppName naming the app itself, in any case, still counts as a main
                // game.
                if (mainGame is not null && !mainGame.Equals(appName, StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add($"« {name} » ({appName}) est une extension de « {mainGame} » : elle est comptée avec son jeu principal, pas listée à part.");
                    continue;
                }

                var categories = Categories(root);
                // A null list (absent or not an array) means no filter. An empty list is filtered
                // out, and its note says "aucune".
                if (categories is not null && !categories.Contains("games", StringComparer.OrdinalIgnoreCase))
                {
                    notes.Add($"« {name} » ({appName}) n'est pas un jeu pour Epic (catégories : "
                        + (categories.Count == 0 ? "aucune" : string.Join(", ", categories))
                        + ") : ignoré.");
                    continue;
                }
                var folder = GameDetectorSupport.NormalizeFolder(Str(root, "InstallLocation"));
                if (folder is null)
                {
                    warnings.Add($"Manifeste Epic sans dossier d'installation exploitable : {fileName} ({name}).");
                    continue;
                }
                // && binds tighter than ||. An absent or null InstallSize leaves 0 without a note.
                // Accepted values are a number fitting an Int64, or a string of digits only once
                // trimmed: " 1234 " gives 1234, but "-5" or "1e3" fail under NumberStyles.None. A
                // number 12.5 fails TryGetInt64, and a number -5 parses but fails size < 0. Each
                // of these last cases gives 0 with a note.
                var size = 0L;
                if (root.TryGetProperty("InstallSize", out var ps) && ps.ValueKind != JsonValueKind.Null
                    && !(ps.ValueKind == JsonValueKind.Number && ps.TryGetInt64(out size)
                         || ps.ValueKind == JsonValueKind.String
                         && long.TryParse(ps.GetString()!.Trim(), System.Globalization.NumberStyles.None,
                             System.Globalization.CultureInfo.InvariantCulture, out size))
                    || size < 0)
                {
                    size = 0;
                    notes.Add($"La taille de « {name} » est illisible dans {fileName} : elle est comptée pour 0.");
                }
                // The note, if StaleNote returns one, is only informational; the game is still
                // listed.
                var stale = GameDetectorSupport.StaleNote(Lanvaria.Core.Games.Launcher.Epic, name, folder);
                if (stale is not null) notes.Add(stale);
                var id = "epic:" + appName;
                // Installing is true only for a literal JSON true in bIsIncompleteInstall. The
                // last-played date is left unknown.
                games[id] = new InstalledGame(id, name, Lanvaria.Core.Games.Launcher.Epic, folder, size, null,
                        LastPlayedSource.Inconnu, Uninstall())
                    {
                        AppId = appName,
                        Installing = root.TryGetProperty("bIsIncompleteInstall", out var inc)
                                     && inc.ValueKind == JsonValueKind.True,
                        ManifestPath = file
                    };
            }
        }
    }

    // ------------------------------------------------------------------
    // LauncherInstalled.dat: the launcher's inventory of the install folders, for
    // when no manifest matches.
    // ------------------------------------------------------------------

    private void ReadLauncherInstalled(string file, Dictionary<string, InstalledGame> games,
        HashSet<string> seenApps, List<string> warnings, List<string> notes)
    {
        // As with the manifests folder, a missing inventory file gives no warning.
        if (!File.Exists(file)) return;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(GameDetectorSupport.ReadShared(file), Options);
        }
        catch (Exception)
        {
            warnings.Add("Liste des jeux Epic illisible : " + file
                + ". Un jeu dont le manifeste manque a pu être manqué.");
            return;
        }
        using (doc)
        {
            // A root that is not an object, or an absent or non-array InstallationList, drops the
            // whole inventory with one warning.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("InstallationList", out var list)
                || list.ValueKind != JsonValueKind.Array)
            {
                warnings.Add("Liste des jeux Epic illisible : " + file
                    + " (InstallationList absente). Un jeu dont le manifeste manque a pu être manqué.");
                return;
            }
            foreach (var e in list.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object)
                {
                    warnings.Add("Entrée illisible dans " + Path.GetFileName(file) + ".");
                    continue;
                }
                var appName = Str(e, "AppName");
                if (appName is null)
                {
                    warnings.Add("Entrée sans AppName dans " + Path.GetFileName(file) + ".");
                    continue;
                }
                // This also silently drops a second inventory entry with the same AppName.
                if (!seenApps.Add(appName)) continue;                // same game in the manifests: kept there

                // Unreal Engine and its modules are listed here with NamespaceId "ue": not games.
                if ((Str(e, "NamespaceId") ?? "").Equals("ue", StringComparison.OrdinalIgnoreCase))
                {
                    notes.Add($"{appName} (Unreal Engine ou l'un de ses modules, dans LauncherInstalled.dat) n'est pas un jeu : ignoré.");
                    continue;
                }
                var folder = GameDetectorSupport.NormalizeFolder(Str(e, "InstallLocation"));
                if (folder is null)
                {
                    warnings.Add($"Entrée {appName} de LauncherInstalled.dat sans dossier d'installation exploitable.");
                    continue;
                }
                // Unlike manifests, inventory entries must have a folder that exists on disk.
                // Otherwise they are ignored with a note rather than listed.
                if (!Directory.Exists(folder))
                {
                    notes.Add($"{appName} figure dans LauncherInstalled.dat mais son dossier est introuvable ({folder}) et son manifeste manque : ignoré.");
                    continue;
                }
                // With no manifest, the name comes from the folder and the size is recorded as 0.
                // No ManifestPath is set and Installing keeps its default.
                var name = GameDetectorSupport.FolderName(folder);
                notes.Add($"« {name} » ({appName}) est dans LauncherInstalled.dat mais son manifeste .item manque : nom déduit du dossier, taille inconnue.");
                var id = "epic:" + appName;
                games[id] = new InstalledGame(id, name, Lanvaria.Core.Games.Launcher.Epic, folder, 0L, null,
                        LastPlayedSource.Inconnu, Uninstall()) { AppId = appName };
            }
        }
    }

    // ------------------------------------------------------------------
    // AppCategories: the mentions that aren't strings are ignored, "not listed"
    // (absent or not an array) is told apart from "listed, empty".
    // ------------------------------------------------------------------

    private static List<string>? Categories(JsonElement root)
    {
        // Non-string array items are dropped, so ["games", 3] gives ["games"].
        if (!root.TryGetProperty("AppCategories", out var cats) || cats.ValueKind != JsonValueKind.Array)
            return null;
        return cats.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString()!).ToList();
    }

    /// <summary>
    /// Absent, non-string and whitespace-only values all give null. Others come back trimmed, so "
    /// Foo " gives "Foo".
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
        && p.GetString() is { } s && s.Trim().Length > 0 ? s.Trim() : null;

    // AllowTrailingCommas + CommentHandling Skip: a tolerant parser.
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
