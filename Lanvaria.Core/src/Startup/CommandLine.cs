using System.Text.RegularExpressions;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Outils purs partagés par toutes les sources de démarrage.
/// </summary>
public static partial class CommandLine
{
    /// <summary>
    /// Extrait l'exécutable d'une commande de démarrage, variables d'environnement développées.
    /// </summary>
    public static bool TryGetExecutable(string? command, out string exe)
    {
        exe = "";
        if (!TryGetExecutableRaw(command, out var raw, out _)) return false;
        var expanded = Environment.ExpandEnvironmentVariables(raw).Trim();
        if (expanded.Length == 0) return false;
        exe = expanded;
        return true;
    }

    /// <summary>
    /// Extrait l'exécutable et les arguments (bruts, <c>%VAR%</c> non développées) d'une commande.
    /// </summary>
    /// <remarks>
    /// Un exécutable sans guillemets s'arrête au premier segment terminé par .exe, .com, .bat ou .cmd,
    /// sinon au premier blanc.
    /// </remarks>
    public static bool TryGetExecutableRaw(string? command, out string exe, out string args)
    {
        exe = "";
        args = "";
        // A command containing NUL is rejected outright.
        if (string.IsNullOrWhiteSpace(command) || command.Contains('\0')) return false;
        var trimmed = command.Trim();

        string raw, rest;
        if (trimmed[0] == '"')
        {
            var end = trimmed.IndexOf('"', 1);
            // Rejects an empty pair of quotes and a missing closing quote (index -1).
            if (end <= 1) return false;
            raw = trimmed[1..end];
            rest = trimmed[(end + 1)..];
        }
        else
        {
            // The lazy match stops at the first extension followed by a blank. "C:\Program
            // Files\App\app.exe -min" gives the exe with its spaces and the args "-min".
            var m = UnquotedExecutable().Match(trimmed);
            if (m.Success) { raw = m.Groups["p"].Value; rest = trimmed[m.Length..]; }
            else
            {
                // With no known extension, the exe ends at the first space or tab.
                var sp = trimmed.IndexOfAny([' ', '\t']);
                raw = sp < 0 ? trimmed : trimmed[..sp];
                rest = sp < 0 ? "" : trimmed[sp..];
            }
        }

        raw = raw.Trim();
        if (raw.Length == 0) return false;
        exe = raw;
        args = rest.Trim();
        return true;
    }

    [GeneratedRegex(@"^(?<p>.*?\.(exe|com|bat|cmd))(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UnquotedExecutable();

    /// <summary>Renvoie le chemin s'il est absolu et sans caractère invalide, sinon null.</summary>
    public static string? AbsoluteOrNull(string? path)
    {
        // Invalid characters are rejected first. IsPathFullyQualified then also rejects
        // drive-relative forms such as "C:foo".
        if (string.IsNullOrWhiteSpace(path) || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            return null;
        try
        {
            return Path.IsPathFullyQualified(path) ? path : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
