using System.Globalization;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Games;

/// <summary>
/// Detects the games installed through Steam (read-only).
/// <para>
/// Steam's folder comes from the registry (<c>HKCU\Software\Valve\Steam\SteamPath</c>, then
/// <c>HKLM\SOFTWARE\Valve\Steam\InstallPath</c>); its libraries from
/// <c>steamapps\libraryfolders.vdf</c>; each game from a library's
/// <c>steamapps\appmanifest_&lt;appid&gt;.acf</c>, installed in <c>steamapps\common\&lt;installdir&gt;</c>.
/// </para>
/// <para>
/// A title with manifests in several libraries is listed once: its largest folder is
/// <see cref="InstalledGame.InstallPath"/>, the others go to
/// <see cref="InstalledGame.AdditionalInstallPaths"/>. The Steamworks redistributables are not a game.
/// </para>
/// </summary>
public sealed class SteamDetector(IRegistryReader registry) : IGameDetector
{
    /// <summary>Steamworks Common Redistributables.</summary>
    private const string RedistributablesAppId = "228980";

    // StateFlags bits of an app manifest.
    private const long UpdateRequired = 2;
    /// <summary>
    /// Bit 4 clear means the game is still installing. Bit 2 is only read once bit 4 is set.
    /// </summary>
    private const long FullyInstalled = 4;

    public Launcher Launcher => Launcher.Steam;

    public GameDetectionResult Detect()
    {
        var warnings = new List<string>();
        var notes = new List<string>();
        var games = new List<InstalledGame>();
        try
        {
            // Only the first registry value that gives a folder is used. If that folder no longer
            // exists, the other keys are not tried and the result is empty.
            var steam = SteamRoot();
            // No Steam folder means Steam is not installed: an empty, complete result.
            if (steam is null || !Directory.Exists(steam))
                return GameDetectionResult.Empty;

            var manifests = new List<Manifest>();
            foreach (var library in Libraries(steam, warnings))
                ReadLibrary(library, manifests, warnings, notes);

            // Grouping by app id with ordinal comparison lists a game present in several libraries
            // only once.
            foreach (var copies in manifests.GroupBy(m => m.AppId, StringComparer.Ordinal))
            {
                if (copies.Key == RedistributablesAppId) continue;
                // The largest SizeOnDisk comes first and supplies the name, flags, last-played
                // time and main folder. OrderByDescending is stable, so ties keep library order
                // and Steam's own folder wins.
                games.Add(ToGame(copies.OrderByDescending(m => m.Size).ToList(), notes));
            }
        }
        catch (Exception)
        {
            warnings.Add("Les jeux Steam n'ont pas pu être lus en entier.");
        }
        return GameDetectorSupport.Finish(games, warnings, notes);
    }

    private string? SteamRoot()
    {
        // Order matters: the per-user path comes first, then the 32-bit and 64-bit machine keys.
        foreach (var (hive, key, name) in new[]
                 {
                     (Hive.CurrentUser, @"Software\Valve\Steam", "SteamPath"),
                     (Hive.LocalMachine32, @"SOFTWARE\Valve\Steam", "InstallPath"),
                     (Hive.LocalMachine64, @"SOFTWARE\Valve\Steam", "InstallPath"),
                 })
        {
            if (GameDetectorSupport.NormalizeFolder(registry.GetValue(hive, key, name) as string) is { } folder)
                return folder;
        }
        return null;
    }

    /// <summary>Steam's own folder first, then every library listed in libraryfolders.vdf.</summary>
    private static List<string> Libraries(string steam, List<string> warnings)
    {
        var libraries = new List<string> { steam };
        // When both files exist, the steamapps copy is used.
        var file = new[] { Path.Combine(steam, "steamapps", "libraryfolders.vdf"), Path.Combine(steam, "config", "libraryfolders.vdf") }
            .FirstOrDefault(File.Exists);
        if (file is null) return libraries;
        try
        {
            // A missing libraryfolders node leaves root null, and the loop then does nothing
            // without a warning.
            var root = VdfParser.Parse(GameDetectorSupport.ReadShared(file))["libraryfolders"];
            foreach (var (key, node) in root?.Entries ?? [])
            {
                // Current format: { "path" "D:\\SteamLibrary" ... }; older one: "1" "D:\\SteamLibrary".
                var raw = node.IsObject ? node.GetValue("path") : key.All(char.IsAsciiDigit) ? node.Value : null;
                // Normalized paths are compared case-insensitively, so Steam's folder listed again
                // in the file is read only once.
                if (GameDetectorSupport.NormalizeFolder(raw) is { } folder
                    && !libraries.Contains(folder, StringComparer.OrdinalIgnoreCase))
                    libraries.Add(folder);
            }
        }
        catch (Exception)
        {
            warnings.Add($"Liste des bibliothèques Steam illisible : {file}. Seuls les jeux du dossier de Steam sont listés.");
        }
        return libraries;
    }

    private static void ReadLibrary(string library, List<Manifest> manifests, List<string> warnings, List<string> notes)
    {
        var steamapps = Path.Combine(library, "steamapps");
        if (!Directory.Exists(steamapps))
        {
            // An absent library is recorded as a note, not a warning, and the other libraries are
            // still read.
            notes.Add($"Bibliothèque Steam introuvable : {library} (disque débranché ?).");
            return;
        }
        List<string> files;
        try
        {
            // Sorting gives a fixed read order whatever order the file system enumerates in.
            files = Directory.EnumerateFiles(steamapps, "appmanifest_*.acf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception)
        {
            warnings.Add($"Bibliothèque Steam illisible : {library}. Un jeu Steam installé a pu être manqué.");
            return;
        }
        foreach (var file in files)
        {
            try
            {
                // A file with no AppState root throws here and is reported like any other
                // unreadable manifest.
                var state = VdfParser.Parse(GameDetectorSupport.ReadShared(file))["AppState"]
                            ?? throw new FormatException("AppState absent");
                var appId = state.GetValue("appid")?.Trim();
                if (string.IsNullOrEmpty(appId))
                    appId = Path.GetFileNameWithoutExtension(file)["appmanifest_".Length..];
                manifests.Add(new Manifest(appId, state, library, file, Number(state, "SizeOnDisk")));
            }
            catch (Exception)
            {
                warnings.Add($"Manifeste Steam illisible : {file}. Un jeu Steam installé a pu être manqué.");
            }
        }
    }

    private static InstalledGame ToGame(IReadOnlyList<Manifest> copies, List<string> notes)
    {
        var main = copies[0];
        var state = main.State;
        var name = state.GetValue("name")?.Trim() is { Length: > 0 } n ? n : $"Jeu Steam {main.AppId}";
        var folder = Folder(main);
        if (folder is null)
            notes.Add($"Le manifeste Steam de « {name} » ne donne pas son dossier : {main.File}.");
        else if (GameDetectorSupport.StaleNote(Launcher.Steam, name, folder) is { } stale)
            notes.Add(stale);

        var flags = Number(state, "StateFlags");
        var installing = (flags & FullyInstalled) == 0;
        var updatePending = !installing && (flags & UpdateRequired) != 0;
        // Number clamps negatives to 0, so remaining can be zero or negative; only a positive
        // value is reported. Example: 5000 to download and 2000 downloaded leave 3000.
        var remaining = Number(state, "BytesToDownload") - Number(state, "BytesDownloaded");
        var lastPlayed = Number(state, "LastPlayed");

        return new InstalledGame(
            "steam:" + main.AppId,
            name,
            Launcher.Steam,
            folder ?? "",
            main.Size,
            lastPlayed > 0 ? DateTimeOffset.FromUnixTimeSeconds(lastPlayed).UtcDateTime : null,
            lastPlayed > 0 ? LastPlayedSource.Launcher : LastPlayedSource.Inconnu,
            main.AppId.Length <= 10 && main.AppId.All(char.IsAsciiDigit)
                ? new UninstallAction("uri", "steam://uninstall/" + main.AppId)
                : GameDetectorSupport.SettingsFallback())
        {
            AppId = main.AppId,
            Installing = installing,
            UpdatePending = updatePending,
            BytesToDownload = (installing || updatePending) && remaining > 0 ? remaining : null,
            AdditionalInstallPaths = copies.Skip(1).Select(Folder).OfType<string>()
                .Where(f => folder is null || !GameDetectorSupport.SameFolder(f, folder))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            ManifestPath = folder is null ? main.File : null,
        };
    }

    /// <summary>
    /// installdir is relative to the library's steamapps\common folder.
    /// </summary>
    private static string? Folder(Manifest m) =>
        m.State.GetValue("installdir")?.Trim() is { Length: > 0 } dir
            ? GameDetectorSupport.NormalizeFolder(Path.Combine(m.Library, "steamapps", "common", dir))
            : null;

    /// <summary>A numeric manifest value; absent or unreadable counts as 0.</summary>
    private static long Number(VdfNode state, string key) =>
        long.TryParse(state.GetValue(key)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : 0;

    private sealed record Manifest(string AppId, VdfNode State, string Library, string File, long Size);
}
