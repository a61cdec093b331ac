using System.IO;
using System.Text;

namespace Lanvaria.Core.Startup;

/// <summary>
/// La liste blanche des gabarits d'emplacements de démarrage : elle résout le <c>{Jeton}</c> d'un
/// gabarit en ses racines sur CETTE machine.
/// </summary>
public sealed class StartupTrustedRoots
{
    /// <summary>Les jetons d'emplacement admis, liste fermée.</summary>
    public static readonly IReadOnlyList<string> Tokens = new[]
    {
        "System32", "SysWOW64",
        "ProgramFiles", "ProgramFilesX86",
        "DriverStore", "WindowsApps",
    };

    /// <summary>Seuls les fichiers DIRECTS de ces racines sont de confiance, rien de dessous.</summary>
    private static readonly string[] DirectChildOnly = { "System32", "SysWOW64" };

    /// <summary>Ces racines doivent être suivies d'un sous-dossier d'éditeur.</summary>
    private static readonly string[] SubfolderRequired = { "ProgramFiles", "ProgramFilesX86" };

    private readonly Dictionary<string, string> _roots;

    public StartupTrustedRoots(IReadOnlyDictionary<string, string?> roots)
    {
        // Lookup ignores case, but IsValidSpec matches tokens ordinally, so only the exact
        // spelling ever reaches this dictionary.
        _roots = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Unknown tokens and roots that are not plain local paths are dropped silently. An empty
        // or null root leaves its token absent, so every template using it resolves to null.
        foreach (var (token, root) in roots)
            if (Tokens.Contains(token, StringComparer.OrdinalIgnoreCase)
                && StartupPaths.IsPlainLocalPath(root))
                _roots[token] = Path.TrimEndingDirectorySeparator(root!);
    }

    /// <summary>Les racines de CETTE machine. Un emplacement que l'OS ne connaît pas reste
    /// absent : son gabarit ne résout jamais, et rien ne s'y confirme.</summary>
    public static StartupTrustedRoots ForThisMachine()
    {
        var system = Environment.SystemDirectory;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        return new StartupTrustedRoots(new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase)
        {
            ["System32"]       = system,
            ["SysWOW64"]       = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
            ["ProgramFiles"]   = programFiles,
            ["ProgramFilesX86"] = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            ["DriverStore"]    = string.IsNullOrEmpty(system)
                ? "" : Path.Combine(system, "DriverStore", "FileRepository"),
            ["WindowsApps"]    = string.IsNullOrEmpty(programFiles)
                ? "" : Path.Combine(programFiles, "WindowsApps"),
        });
    }

    /// <summary>
    /// Un gabarit admis : <c>{Jeton}</c> d'une liste fermée (comparé ordinalement), puis soit rien
    /// (la racine du jeton elle-même) soit un <c>\</c> suivi de sous-dossiers simples.
    /// </summary>
    public static bool IsValidSpec(string? spec, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(spec) || spec![0] != '{')
        {
            reason = "doit commencer par un emplacement connu ({System32}, {ProgramFiles}\\Éditeur…)";
            return false;
        }
        // The first '}' ends the token. Anything after it is treated as the suffix.
        var close = spec.IndexOf('}');
        if (close < 0)
        {
            reason = "accolade fermante manquante";
            return false;
        }
        var token = spec[1..close];
        // This match is ordinal, so "{system32}" is refused even though the roots dictionary would
        // accept it.
        if (!Tokens.Contains(token, StringComparer.Ordinal))
        {
            reason = "« {" + token + "} » : emplacement non admis (admis : "
                   + string.Join(", ", Tokens.Select(t => "{" + t + "}")) + ")";
            return false;
        }
        var suffix = spec[(close + 1)..];
        // A bare token means its root itself. ProgramFiles roots are refused here so that trust
        // always requires a vendor folder below them.
        if (suffix.Length == 0)
        {
            if (SubfolderRequired.Contains(token))
            {
                reason = "« {" + token + "} » doit être suivi d'un sous-dossier d'éditeur ({"
                       + token + "}\\Éditeur)";
                return false;
            }
            return true;
        }
        // This check runs after the empty-suffix case, so "{System32}" is valid but
        // "{System32}\Sub" is not.
        if (DirectChildOnly.Contains(token))
        {
            reason = "« {" + token + "} » n'admet pas de sous-dossier (seuls ses fichiers directs sont de confiance)";
            return false;
        }
        if (suffix[0] != '\\')
        {
            reason = "un sous-dossier doit suivre un « \\ »";
            return false;
        }
        // A doubled or trailing backslash yields an empty segment, which IsPlainSegment refuses.
        // For example, "{ProgramFiles}\Vendor\" fails.
        foreach (var seg in suffix[1..].Split('\\'))
            if (!StartupPaths.IsPlainSegment(seg))
            {
                reason = "« " + seg + " » : sous-dossier invalide";
                return false;
            }
        return true;
    }

    /// <summary>
    /// Ce que le gabarit désigne sur cette machine, ou <c>null</c> — c'est le <b>seul</b> point
    /// où un jeton se résout.
    /// </summary>
    public string? Resolve(string? spec)
    {
        if (!IsValidSpec(spec, out _))
            return null;
        var close = spec!.IndexOf('}');
        if (!_roots.TryGetValue(spec[1..close], out var root))
            return null;
        // IsValidSpec guarantees at most one leading backslash followed by plain segments, so
        // trimming it leaves a relative suffix for Combine.
        var suffix = spec[(close + 1)..].TrimStart('\\');
        return suffix.Length == 0 ? root : Path.Combine(root, suffix);
    }

    /// <summary>
    /// Le chemin vit-il dans l'emplacement gabarité ? <c>false</c> si le gabarit est mauvais, le
    /// jeton inconnu ou sans racine sur cette machine, ou le chemin mal formé.
    /// </summary>
    public bool Contains(string? spec, string? path)
    {
        var root = Resolve(spec);
        if (root is null || !StartupPaths.IsPlainLocalPath(path))
            return false;
        var token = spec![1..spec.IndexOf('}')];
        // For direct-child roots, "C:\Windows\System32\a.exe" matches but "…\System32\sub\a.exe"
        // does not. Other roots need strict descent, and the root itself never matches.
        return DirectChildOnly.Contains(token)
            ? string.Equals(Path.GetDirectoryName(path), root, StringComparison.OrdinalIgnoreCase)
            : StartupPaths.IsUnder(path!, root);
    }

    /// <summary>
    /// La seule expansion qui ne dépend pas d'un utilisateur : les dossiers du système, donc les
    /// mêmes partout. Une variable inconnue (par exemple <c>%AppData%</c>, propre à chaque
    /// utilisateur) ou un « % » non fermé donne <c>null</c>.
    /// </summary>
    public static string? ExpandFixed(string? token)
    {
        if (token is null)
            return null;
        var sb = new StringBuilder();
        var i = 0;
        while (i < token.Length)
        {
            var pct = token.IndexOf('%', i);
            if (pct < 0)
            {
                sb.Append(token, i, token.Length - i);
                break;
            }
            var end = token.IndexOf('%', pct + 1);
            // An unclosed '%' refuses the whole token rather than leaving a literal percent sign
            // in a path.
            if (end < 0)
                return null;
            sb.Append(token, i, pct - i);
            // Upper-casing makes "%windir%" and "%WinDir%" match the same case. "%%" gives an
            // empty name and falls to null.
            var name = token.Substring(pct + 1, end - pct - 1).ToUpperInvariant();
            string? value = name switch
            {
                "WINDIR" or "SYSTEMROOT"         => Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "PROGRAMFILES" or "PROGRAMW6432" => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "PROGRAMFILES(X86)"              => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                _ => null,
            };
            // GetFolderPath yields an empty string when the OS has no such folder. Returning null
            // avoids producing a path with its root missing.
            if (string.IsNullOrEmpty(value))
                return null;
            sb.Append(value);
            i = end + 1;
        }
        return sb.ToString();
    }
}
