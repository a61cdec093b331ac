using System.IO;

namespace Lanvaria.Core.Startup;

/// <summary>
/// La forme d'un chemin de DÉMARRAGE, pour la liste blanche des gabarits. La seule chose qui
/// compte ici est qu'un chemin <b>soit bien formé</b> : du 8.3, des points de fin, un espace
/// initial ou un flux sont des moyens de désigner un autre répertoire que celui qu'on lit, ou de
/// viser un flux qu'un explorateur ne montre pas.
/// </summary>
internal static class StartupPaths
{
    /// <summary>UNC, y compris l’obfusqué <c>//srv/…</c> que Windows accepte : jamais de confiance.</summary>
    public static bool IsUnc(string? path) =>
        path is not null && (path.StartsWith(@"\\", StringComparison.Ordinal)
                             || path.StartsWith("//", StringComparison.Ordinal));

    /// <summary>Les préfixes de périphérique et d'espace de noms (<c>\\?\</c>, <c>\\.\</c>, <c>\??\</c>).</summary>
    public static bool IsNonStandard(string? path) =>
        path is not null && (path.StartsWith(@"\\?\", StringComparison.Ordinal)
                             || path.StartsWith(@"\\.\", StringComparison.Ordinal)
                             || path.StartsWith(@"\??\", StringComparison.Ordinal));

    /// <summary>
    /// Un segment de chemin simple (sans « : », « / », séparateur, joker, ni caractère de
    /// contrôle), sans point ni espace en fin, sans espace en tête, sans <c>~n</c>, ni « . »/« .. ».
    /// </summary>
    public static bool IsPlainSegment(string? seg)
    {
        // Windows strips trailing dots and spaces, so "App." would name "App". "." and ".." would
        // step out of a root that a prefix check still accepts.
        if (string.IsNullOrEmpty(seg) || seg is "." or ".." || seg.EndsWith('.') || seg.EndsWith(' ')
            || seg.StartsWith(' ') || seg.IndexOfAny(new[] { ':', '/', '\\', '*', '?', '"', '<', '>', '|', '\0' }) >= 0)
            return false;
        var n = seg.IndexOf('~');
        // A '~' followed by a digit has the form of an 8.3 short name such as "PROGRA~1", which
        // can alias a different directory. A '~' elsewhere, or at the end, is allowed.
        while (n >= 0 && n + 1 < seg.Length)
        {
            if (char.IsAsciiDigit(seg[n + 1])) return false;
            n = seg.IndexOf('~', n + 1);
        }
        return seg.All(c => !char.IsControl(c));
    }

    /// <summary>Exactement <c>X:\…</c> suivi de segments simples (<see cref="IsPlainSegment"/>). La racine d'un volume seule est admise.</summary>
    public static bool IsPlainLocalPath(string? path)
    {
        // Only the "X:\" form passes. This rules out UNC paths, device prefixes, relative paths
        // and drive-relative paths like "C:foo".
        if (string.IsNullOrWhiteSpace(path) || path.Length < 3 || !char.IsAsciiLetter(path[0])
                                          || path[1] != ':' || path[2] != '\\')
            return false;
        var rest = path[3..];
        if (rest.Length == 0)
            return true;   // racine seule
        // A single trailing backslash is tolerated. A second one leaves an empty segment and
        // fails.
        if (rest.EndsWith('\\'))
            rest = rest[..^1];
        return rest.Split('\\').All(IsPlainSegment);
    }

    /// <summary>
    /// Le chemin est-il strictement <b>sous</b> la racine (et n'est pas la racine elle-même) ?
    /// Sans appel au système de fichiers : les octets décident.
    /// </summary>
    public static bool IsUnder(string path, string root)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(root);
        // A volume root keeps its trailing backslash after trimming, so any longer path with that
        // prefix is under it. Otherwise a separator must follow, so "C:\Program Files2\x" is not
        // under "C:\Program Files".
        return trimmed.EndsWith('\\')
            ? path.Length > trimmed.Length && path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
            : path.Length > trimmed.Length + 1 && path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
              && path[trimmed.Length] == '\\';
    }
}
