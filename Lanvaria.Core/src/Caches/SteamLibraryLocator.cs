/*
 * Finds Steam library folders by reading steamapps/libraryfolders.vdf under an install path,
 * pulling out each quoted "path" value with a regex and undoing backslash escapes. Find and
 * FindDetailed both go through Detailed: Find keeps only the library list, and only when the file
 * was read, while FindDetailed also reports missing libraries and why each is missing. Paths are
 * accepted only in drive-letter form, normalized to full paths without a trailing separator, and
 * deduplicated case-insensitively. The install root comes first when it exists. Exceptions are
 * caught and turned into an empty result.
 */
using System.Text.RegularExpressions;

namespace Lanvaria.Core.Caches;

/// <summary>Les bibliothèques Steam.</summary>
public static class SteamLibraryLocator
{
    // `libraryfolders.vdf` est un texte structuré : seules les lignes "path" sont lues.
    private static readonly Regex PathLine = new(
        @"""path""\s+""((?:[^""\\]|\\.)*)""",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Replaces each backslash-escaped character with the character itself, so a vdf value written
    /// D:\\Games becomes D:\Games; Singleline lets the escaped character be a newline too.
    /// </summary>
    private static readonly Regex Escape = new(@"\\(.)", RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>Les mêmes bibliothèques, sans dire pourquoi l'une manque. Voir <see cref="FindDetailed"/>.</summary>
    public static IReadOnlyList<string> Find(string? steamPath)
    {
        // readOk is false when the path was rejected, the file could not be read or an exception
        // was caught, and Find then returns an empty list.
        SteamLibrariesResult r = Detailed(steamPath, null, out bool readOk);
        return readOk ? r.Libraries : [];
    }

    /// <summary>
    /// driveReady replaces the DriveInfo probe used to classify missing libraries; null falls back
    /// to DriveReady.
    /// </summary>
    public static SteamLibrariesResult FindDetailed(string? steamPath, Func<string, bool>? driveReady = null)
        => Detailed(steamPath, driveReady, out _);

    private static SteamLibrariesResult Detailed(string? steamPath, Func<string, bool>? driveReady, out bool readOk)
    {
        // The empty result returned on every early exit, with VdfReadable and VdfPresent both
        // false.
        readOk = false;
        var none = new SteamLibrariesResult([], [], false, false);
        try
        {
            // A path that is not in drive-letter form, or cannot be resolved, ends here with
            // VdfPresent still false.
            string? root = Normalize(steamPath);
            if (root is null) return none;

            string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
            // Checked before reading, so a file that exists but cannot be read still reports
            // VdfPresent true.
            bool present = File.Exists(vdf);

            string text;
            try { text = File.ReadAllText(vdf); }
            catch (Exception) { return none with { VdfPresent = present }; }
            // Set only after a successful read; the outer catch resets it.
            readOk = true;

            var result = new List<string>();
            var missing = new List<string>();
            var why = new List<SteamMissingLibrary>();
            Func<string, bool> ready = driveReady ?? DriveReady;
            // Holds normalized paths, so a library listed twice, or in different letter case, is
            // kept once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Added before the vdf entries so the root comes first and a vdf entry naming it again
            // is skipped.
            if (Directory.Exists(root)) { seen.Add(root); result.Add(root); }   // l'installation elle-même

            MatchCollection matches = PathLine.Matches(text);
            foreach (Match m in matches)
                Consider(Escape.Replace(m.Groups[1].Value, "$1"));

            // VdfReadable here means at least one path line matched, so a readable file with no
            // entries gives false.
            return new SteamLibrariesResult(result, missing, matches.Count > 0, true) { Missing = why };

            void Consider(string candidate)
            {
                // Invalid paths and duplicates are dropped silently.
                string? p = Normalize(candidate);
                if (p is null || !seen.Add(p)) return;

                if (Directory.Exists(p)) { result.Add(p); return; }

                // Otherwise the path is missing: a ready drive root gives FolderMissing, an
                // unready or throwing probe gives DriveAbsent; if GetPathRoot returns null, the
                // path itself is probed.
                missing.Add(p);
                string driveRoot = Path.GetPathRoot(p) ?? p;
                why.Add(new SteamMissingLibrary(p, Ready(ready, driveRoot) ? SteamMissingReason.FolderMissing : SteamMissingReason.DriveAbsent));
            }
        }
        catch (Exception) { readOk = false; return none; }
    }

    /// <summary>
    /// Any exception from DriveInfo, for example for an invalid root, counts as not ready.
    /// </summary>
    public static bool DriveReady(string root)
    {
        try { return new DriveInfo(root).IsReady; }
        catch (Exception) { return false; }
    }

    // Une sonde injectée qui lève vaut un lecteur absent.
    private static bool Ready(Func<string, bool> probe, string root)
    {
        try { return probe(root); }
        catch (Exception) { return false; }
    }

    // Uniquement [A-Za-z]:\... — pas de \\server\share.
    private static string? Normalize(string? path)
    {
        // A forward slash is accepted as the separator, so C:/Steam passes while C:Steam or Steam
        // do not.
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
            return null;
        // Trimming makes C:\Steam\ and C:\Steam equal in the seen set, while a bare root such as
        // C:\ keeps its separator.
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception) { return null; }
    }
}

/// <summary>
/// Missing pairs each entry of MissingLibraries with its reason, in the same order, since both
/// lists are filled together.
/// </summary>
public sealed record SteamLibrariesResult(
    IReadOnlyList<string> Libraries,
    IReadOnlyList<string> MissingLibraries,
    bool VdfReadable,
    bool VdfPresent)
{
    /// <summary>Les bibliothèques absentes, avec <em>pourquoi</em> elles le sont.</summary>
    public IReadOnlyList<SteamMissingLibrary> Missing { get; init; } = [];
}

/// <summary>
/// DriveAbsent is chosen when the drive root probe fails or throws, FolderMissing when the drive is
/// ready but the folder is not.
/// </summary>
public enum SteamMissingReason { DriveAbsent, FolderMissing }

public sealed record SteamMissingLibrary(string Path, SteamMissingReason Reason);
