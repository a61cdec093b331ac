namespace Lanvaria.App.Services;

/// <summary>
/// Noms de processus tels que le dialogue d'invites les montre : sans extension, avec le nom
/// d'usage des applications connues, et sans les processus dont Windows arrête des éléments en
/// permanence — surtout le shell, qu'il n'y a rien à gagner à « fermer » le temps que l'outil
/// nettoie.
/// </summary>
public static class ProcessNames
{
    /// <summary>
    /// Entries are compared ignoring case against the name once ".exe" is removed, so
    /// "Explorer.EXE" is refused as well.
    /// </summary>
    static readonly string[] DeniedNames =
    {
        "explorer", "dwm", "csrss", "winlogon", "services", "lsass",
        "svchost", "smss", "wininit", "system",
    };

    static readonly Dictionary<string, string> Display =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["chrome"] = "Chrome",
            ["msedge"] = "Edge",
            ["firefox"] = "Firefox",
            ["opera"] = "Opera GX",
            ["Discord"] = "Discord",
            ["DiscordPTB"] = "Discord PTB",
            ["DiscordCanary"] = "Discord Canary",
            ["Spotify"] = "Spotify",
            ["ms-teams"] = "Teams",
            ["Teams"] = "Teams",
            ["Code"] = "VS Code",
            ["steam"] = "Steam",
            ["steamwebhelper"] = "Steam (navigateur intégré)",
            ["EpicGamesLauncher"] = "Epic Games Launcher",
            ["upc"] = "Ubisoft Connect",
            ["UbisoftConnect"] = "Ubisoft Connect",
            ["UplayWebCore"] = "Ubisoft Connect (navigateur intégré)",
            ["devenv"] = "Visual Studio",
            ["FiveM"] = "FiveM",
            ["NVIDIA app"] = "NVIDIA app",
        };

    /// <summary>Le nom sous lequel un processus s'arrête, sans son extension.</summary>
    public static string Normalize(string name)
    {
        string n = (name ?? "").Trim();
        // Only one trailing ".exe" is removed, ignoring case: "chrome.exe" gives "chrome". A null
        // name becomes empty.
        return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? n[..^4]
            : n;
    }

    /// <summary>Vrai s'il ne faut jamais le proposer, ni le fermer d'office.</summary>
    public static bool IsDenied(string name)
    {
        string n = Normalize(name);
        // An empty or blank name is never offered.
        if (n.Length == 0)
        {
            return true;
        }
        if (DeniedNames.Contains(n, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        string self;
        // If the current process name cannot be read, "Lanvaria.App" is assumed. Any name starting
        // with "Lanvaria" is refused in both cases.
        try
        {
            self = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        }
        catch
        {
            self = "Lanvaria.App";
        }
        return n.Equals(self, StringComparison.OrdinalIgnoreCase)
            || n.StartsWith("Lanvaria", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Le nom d'usage d'un processus connu, sinon son nom tel qu'il s'arrête.</summary>
    public static string DisplayName(string name)
    {
        string n = Normalize(name);
        if (Display.TryGetValue(n, out string? nice) && nice != null)
        {
            return nice;
        }
        // An unknown name gets only its first letter upper-cased: "notepad" gives "Notepad". An
        // empty normalized name returns the argument unchanged, null or whitespace included.
        return n.Length > 0 ? char.ToUpperInvariant(n[0]) + n[1..] : name;
    }
}
