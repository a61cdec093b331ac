using System.Security;

namespace Lanvaria.Core.Common;

/// <summary>
/// Un point de reparsage et sa cible réelle (lien résolu).
/// </summary>
public sealed record ResolvedLink(string Link, string Target);

/// <summary>
/// Chemin réel d'un dossier via les points de reparsage (junctions, liens
/// symboliques), totalement résolus.
/// </summary>
public sealed record RealPathResult(
    bool Ok,
    string Real,
    IReadOnlyList<ResolvedLink> Links,
    string? Failure,
    bool LinkFailure,
    bool AccessDenied);

/// <summary>
/// Résout chaque composant du chemin, suit les points de reparsage
/// jusqu'au chemin réel, et reconstruit chaque composant suivant avec
/// <see cref="Path.Join(string?, string?)"/>.
/// </summary>
public static class RealPath
{
    /// <summary>
    /// This also bounds link cycles, which end with "trop de liens imbriqués".
    /// </summary>
    private const int MaxLinks = 32;

    /// <summary>
    /// Résout le chemin physique déclaré par l'utilisateur.
    /// </summary>
    public static bool TryResolve(string path, out string real)
    {
        var result = Resolve(path);
        real = result.Real;
        return result.Ok;
    }

    /// <summary>
    /// Résout le chemin physique déclaré par l'utilisateur.
    /// </summary>
    public static RealPathResult Resolve(string path)
        => Resolve(path, DriveProbe.IsLocalFixedRoot);

    // Reconstruit le chemin composant par composant; chaque lien suivi relance
    // un passage sur le chemin obtenu, jusqu'à MaxLinks liens.
    internal static RealPathResult Resolve(string path, Func<string, bool> isLocalFixedRoot)
    {
        var links = new List<ResolvedLink>();

        RealPathResult Fail(string why, bool link = false, bool denied = false)
            => new(false, "", links, why, link, denied);

        var current = Normalize(path);
        if (current is null) return Fail("chemin relatif ou invalide");

        // Each pass follows at most one link. With MaxLinks + 1 passes, 32 links can be followed
        // and still succeed; a 33rd fails.
        for (var pass = 0; pass <= MaxLinks; pass++)
        {
            // current commence toujours par <lecteur>:\ (garanti par Normalize).
            var root = current[..3];
            // Example: "C:\Users\x" gives root "C:\" and parts ["Users", "x"].
            var parts = current[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var walked = root;
            var linkFollowed = false;

            for (var i = 0; i < parts.Length; i++)
            {
                var candidate = Path.Join(walked, parts[i]);
                FileAttributes attrs;
                try
                {
                    attrs = File.GetAttributes(candidate);
                }
                catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
                {
                    // Un composant disparu seulement APRÈS avoir suivi un lien est
                    // un échec de lien, pas une absence ordinaire.
                    return links.Count > 0
                        ? Fail($"l'emplacement réel {candidate} n'existe pas", link: true)
                        : Fail($"{candidate} n'existe pas");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                                                   or SecurityException)
                {
                    return Fail($"{candidate} n'est pas lisible", denied: true);
                }

                if (!attrs.HasFlag(FileAttributes.ReparsePoint))
                {
                    walked = candidate;
                    continue;
                }

                // Le lien peut pointer hors du disque fixe; et s'il est brisé,
                // la cible ne peut pas être lue.
                string? target;
                // returnFinalTarget follows a chain of links in one call. Any exception is treated
                // as an unreadable target.
                try { target = Directory.ResolveLinkTarget(candidate, returnFinalTarget: true)?.FullName; }
                catch (Exception) { target = null; }

                var normalized = NormalizeLinkTarget(target);
                if (normalized is null)
                    return Fail($"le dossier {candidate} est un lien dont la cible ne peut pas être lue ou n'est pas sur un disque local ({target ?? "inconnue"})",
                                link: true);

                // Un lien hors disque local fixe n'est pas suivi.
                bool fixedTarget;
                // Only the "X:\" root of the target is tested; a throwing probe counts as not
                // fixed.
                try { fixedTarget = isLocalFixedRoot(normalized[..3]); }
                catch (Exception) { fixedTarget = false; }
                if (!fixedTarget)
                    return Fail(
                        $"le dossier {candidate} est un lien vers {normalized}, qui n'est pas sur un disque local fixe (lecteur réseau, amovible ou SUBST)",
                        link: true);

                if (!Directory.Exists(normalized))
                {
                    // The link is recorded even on failure, so Links names it in the result.
                    links.Add(new ResolvedLink(candidate, normalized));
                    return Fail(
                        $"le dossier {candidate} est un lien vers {normalized}, qui n'existe pas",
                        link: true);
                }

                links.Add(new ResolvedLink(candidate, normalized));
                // The remaining components are appended to the target. Example: C:\a\lnk\b\c with
                // lnk pointing to D:\t gives D:\t\b\c. The next pass re-walks it from the root,
                // since the target may hold further links.
                var tail = i + 1 < parts.Length ? Path.Join(normalized, string.Join('\\', parts[(i + 1)..])) : normalized;
                current = Normalize(tail);
                linkFollowed = true;
                break;
            }

            if (!linkFollowed)
                return new RealPathResult(true, current, links, Failure: null, LinkFailure: false, AccessDenied: false);
        }

        return Fail("trop de liens imbriqués", link: true);
    }

    internal static string? NormalizeLinkTarget(string? target)
    {
        if (string.IsNullOrWhiteSpace(target)) return null;

        // La cible peut être préfixée par \\?\ ou \??\, que Path.GetFullPath
        // traiterait comme un composant ordinaire : le préfixe est retiré avant
        // la normalisation.
        if (target.StartsWith(@"\\?\", StringComparison.Ordinal) ||
            target.StartsWith(@"\??\", StringComparison.Ordinal))
            target = target[4..];

        return Normalize(target);
    }

    // Seuls les chemins absolus à lettre de lecteur sont acceptés.
    private static string? Normalize(string? path)
    {
        // UNC, relative and drive-relative paths such as "C:x" are rejected; '/' is accepted as
        // the separator.
        if (string.IsNullOrWhiteSpace(path) || path!.Length < 3 ||
            !char.IsAsciiLetter(path[0]) || path[1] != ':' ||
            path[2] is not ('\\' or '/'))
            return null;

        try
        {
            var full = Path.GetFullPath(path);
            // A trailing separator is trimmed except on the root: "C:\Data\" becomes "C:\Data",
            // and "C:\" stays intact so current[..3] remains the root.
            return full.Length > 3 ? full.TrimEnd('\\') : full;
        }
        catch (Exception) { return null; }
    }
}
