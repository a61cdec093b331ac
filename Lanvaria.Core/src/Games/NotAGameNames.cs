namespace Lanvaria.Core.Games;

/// <summary>
/// Entrées de désinstallation qui ne sont jamais des jeux, même rangées dans un dossier de jeux :
/// launchers, composants redistribuables, anti-triche, outils.
/// </summary>
public static class NotAGameNames
{
    private static readonly string[] Markers =
    [
        "Redist", "Visual C++", "DirectX", ".NET", "PhysX", "OpenAL", "XNA Framework",
        "Runtime", "EasyAntiCheat", "Easy Anti-Cheat", "BattlEye", "Vanguard", "PunkBuster",
        "Steam", "Ubisoft Connect", "Uplay", "Battle.net", "EA app", "Origin", "GOG Galaxy",
        "Social Club", "Riot Client", "Launcher", "Updater", "Uninstall", "SDK",
    ];

    /// <summary>
    /// Vrai pour un nom vide, ou quand le nom affiché ou le nom de la clé contient un de ces
    /// marqueurs. « Steam » et « Origin » doivent être le nom entier, pour garder un jeu qui les
    /// contient (« SteamWorld », « Origins »).
    /// </summary>
    public static bool Matches(string? displayName, string? keyName)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return true;
        return Hit(displayName.Trim()) || (!string.IsNullOrWhiteSpace(keyName) && Hit(keyName.Trim()));
    }

    private static bool Hit(string name) => Markers.Any(m => m is "Steam" or "Origin"
        ? name.Equals(m, StringComparison.OrdinalIgnoreCase)
        : name.Contains(m, StringComparison.OrdinalIgnoreCase));
}
