using Lanvaria.Core.Common;

namespace Lanvaria.Core.Caches;

/// <summary>
/// Contrôles toujours actifs appliqués aux règles de caches, en plus de la garde <see cref="Common.PathGuard"/> : un cache doit
/// être un dossier de résultat reconstituable, jamais un ancêtre significatif ni un dossier de données utilisateur.
/// </summary>
public static class CacheRuleSafety
{
    /// <summary>
    /// Seuls dossiers sous Windows qu'une règle peut vider (<c>Temp</c>, <c>SoftwareDistribution\Download</c>,
    /// <c>Minidump</c>). Les autres dossiers du système ne sont jamais vidés par un cache.
    /// </summary>
    private static readonly string[] WindowsEmptiable =
        [@"Temp", @"SoftwareDistribution\Download", @"Minidump"];

    /// <summary>
    /// Dossiers qui groupent les données d'un profil utilisateur (le profil lui-même inclus) : leur contenu est celui de
    /// l'utilisateur, jamais un cache.
    /// </summary>
    private static readonly string[] ProfileContainers =
    [
        "", "AppData", @"AppData\Local", @"AppData\Roaming", @"AppData\LocalLow",
        @"AppData\Local\Packages", @"AppData\Local\Microsoft", @"AppData\Roaming\Microsoft",
        "Downloads", "Videos", "Music", "Saved Games", "Documents", "Desktop", "Pictures", "OneDrive",
    ];

    /// <summary>
    /// Renvoie un motif de refus pour cette cible expansée, ou <c>null</c> si elle peut être traitée.
    /// </summary>
    public static string? Check(CacheRule rule, string expandedPath, PathGuard guard, GuardContext ctx)
    {
        // recycleBin and infoOnly rules never reach the path checks.
        if (rule.Mode is not (RuleMode.Contents or RuleMode.Folder))
            return "Cette règle ne nettoie aucun chemin elle-même.";
        // Only drive-letter absolute paths get through; relative, drive-relative and UNC paths are
        // refused.
        var path = Normalize(expandedPath);
        if (path is null)
            return "Chemin relatif ou invalide.";
        var roots = Roots(ctx.WindowsDir, ctx.AlternateWindowsDirs);
        // Exact match only: C:\Windows\Temp is emptiable, but C:\Windows\Temp\sub is refused
        // further down as other Windows content.
        var emptiableWindows = roots.Any(w => WindowsEmptiable.Any(rel => Same(path, w + '\\' + rel)));

        // A child path stands for the folder's contents; both the raw and the normalized spellings
        // are checked.
        var sample = expandedPath.TrimEnd('\\', '/') + @"\x";
        if (rule.Mode == RuleMode.Folder)
        {
            // Mode « folder » : le dossier lui-même doit passer toutes les gardes.
            if (guard.IsProtected(expandedPath, out var why) || guard.IsProtected(path, out why))
                return $"Dossier protégé ({why}).";
        }
        else
        {
            // Mode « contents » : seul le contenu est vidé, le dossier reste. Le contenu doit passer les gardes,
            // et le dossier lui-même aussi, sauf s'il fait partie des dossiers de Windows qui peuvent être vidés.
            if (guard.IsProtected(sample, out var why) || guard.IsProtected(Path.Combine(path, "x"), out why))
                return $"Son contenu est protégé ({why}).";
            if (!emptiableWindows && guard.IsProtected(path, out why))
                return $"Dossier protégé ({why}).";
        }
        // Emptiable Windows folders skip this check because they lie inside the Windows container.
        if (!emptiableWindows && IsContainer(path, ctx))
            return "Dossier qui contient d'autres données que le cache.";

        // Sous Windows, seuls les dossiers autorisés peuvent être vidés ; ailleurs, le cache doit être assez profond.
        var depth = Depth(path);
        var windowsContent = roots.Any(w => path.StartsWith(w + '\\', StringComparison.OrdinalIgnoreCase));
        if (windowsContent && !emptiableWindows)
            return @"Dans Windows, seuls Temp, SoftwareDistribution\Download et Minidump peuvent être vidés.";
        // Examples: C:\ is depth 0, C:\Cache depth 1, C:\Tools\Cache depth 2 and refused;
        // C:\Windows\Temp passes at depth 2.
        return depth == 0
            ? "Racine de disque."
            : depth == 1 && !emptiableWindows ? "Dossier placé directement à la racine d'un disque."
            : depth < 3 && !windowsContent ? "Chemin trop proche de la racine du disque pour être un cache."
            : null;
    }

    private static bool IsContainer(string path, GuardContext ctx)
    {
        if (Containers(ctx).Any(c => Same(path, c)))
            return true;
        foreach (var users in UsersDirs(ctx))
        {
            if (!path.StartsWith(users + '\\', StringComparison.OrdinalIgnoreCase))
                continue;
            // For C:\Users\a\AppData\Local, rest is "a\AppData\Local" and insideProfile is
            // "AppData\Local"; the profile itself gives "".
            var rest = path[(users.Length + 1)..];
            var slash = rest.IndexOf('\\');
            var insideProfile = slash < 0 ? "" : rest[(slash + 1)..];
            if (ProfileContainers.Any(c => Same(insideProfile, c)))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The parent of each profile, e.g. C:\Users for C:\Users\a, without duplicates.
    /// </summary>
    private static IEnumerable<string> UsersDirs(GuardContext ctx) => Roots(ctx.UserProfile, ctx.AlternateUserProfiles)
        .Select(Path.GetDirectoryName).Where(u => u is not null).Select(u => u!).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null alternates count as none; invalid entries are dropped and case-insensitive duplicates
    /// removed.
    /// </summary>
    private static string[] Roots(string main, IReadOnlyList<string> alternates) =>
        new[] { main }.Concat(alternates ?? Array.Empty<string>()).Select(Normalize).Where(p => p is not null).Select(p => p!).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Tous les conteneurs possibles, quel que soit le lecteur : profils utilisateurs, dossiers spéciaux et côté Windows.</summary>
    private static IEnumerable<string> Containers(GuardContext ctx)
    {
        foreach (var users in UsersDirs(ctx))
            yield return users;
        foreach (var folder in ctx.KnownFolders)
        {
            var f = Normalize(folder);
            if (f is not null)
                yield return f;
        }

        foreach (var pf in Roots(ctx.ProgramFiles, ctx.AlternateProgramFiles))
        {
            yield return pf;
            yield return pf + " (x86)";
        }

        foreach (var windows in Roots(ctx.WindowsDir, ctx.AlternateWindowsDirs))
        {
            yield return windows;
            // Normalize only keeps drive-letter paths, so the root is never null and ends with a
            // backslash, giving "C:\ProgramData".
            var root = Path.GetPathRoot(windows)!;
            yield return root + "ProgramData";
            yield return root + "Program Files";
            yield return root + "Program Files (x86)";
            yield return root + "Users";
        }
    }

    private static string? Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsAsciiLetter(path[0]) ||
            path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
            return null;
        try
        {
            var full = Path.GetFullPath(path);
            // GetFullPath resolves ".." and turns "/" into "\"; a drive root keeps its backslash,
            // other paths lose the trailing one, e.g. "C:/a/../b/" becomes "C:\b".
            return full.Length > 3 ? full.TrimEnd('\\') : full;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts the segments after the drive root: "C:\" is 0, "C:\a\b" is 2.
    /// </summary>
    private static int Depth(string fullPath) =>
        fullPath[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
}
