using System.Text;

namespace Lanvaria.Core.Games;

/// <summary>
/// Les indications attachées à chaque jeu de la liste : pas lancé depuis le seuil, autre version
/// ou autre installation du même jeu, serveur de test d'un jeu lui aussi installé.
/// </summary>
public static class GameAnalyzer
{
    /// <summary>Fins de nom (normalisé) d'un serveur de test : « Diablo IV PTR » pour « Diablo IV ».</summary>
    private static readonly string[] TestServerSuffixes =
        ["publictestrealm", "publictestserver", "testserver", "ptr", "pts", "ptu"];

    /// <summary>
    /// Un jeu par entrée, comparé par référence. <c>Stale</c> : dernier lancement connu plus
    /// ancien que <paramref name="staleMonths"/> mois ; un jeu sans date ne l'est jamais.
    /// <c>DuplicateGroup</c> : même nom aux espaces, à la casse et à l'année finale près qu'un
    /// autre jeu de la liste. <c>TestServerOf</c> : le jeu dont celui-ci est le serveur de test.
    /// </summary>
    public static IReadOnlyDictionary<InstalledGame, GameFlags> Analyze(
        IReadOnlyList<InstalledGame> games, int staleMonths, DateTime nowUtc)
    {
        var now = nowUtc.Kind == DateTimeKind.Local ? nowUtc.ToUniversalTime() : nowUtc;
        var threshold = now.AddMonths(-staleMonths);

        var keys = games.ToDictionary<InstalledGame, InstalledGame, string>(g => g, g => Key(g.Name), ReferenceEqualityComparer.Instance);
        var groups = games.GroupBy(g => Family(keys[g]))
            .Where(group => group.Key.Length > 0 && group.Count() > 1)
            .SelectMany(group => group.Select(g => (Game: g, Group: group.Key)))
            .ToDictionary<(InstalledGame Game, string Group), InstalledGame, string>(p => p.Game, p => p.Group, ReferenceEqualityComparer.Instance);

        var flags = new Dictionary<InstalledGame, GameFlags>(ReferenceEqualityComparer.Instance);
        foreach (var game in games)
        {
            var stale = game.LastPlayedUtc is { } last
                && (last.Kind == DateTimeKind.Local ? last.ToUniversalTime() : last) < threshold;
            flags[game] = new GameFlags(
                stale,
                groups.TryGetValue(game, out var group) ? group : null,
                TestServerOf(game, games, keys));
        }

        return flags;
    }

    private static InstalledGame? TestServerOf(InstalledGame game, IReadOnlyList<InstalledGame> games,
        Dictionary<InstalledGame, string> keys)
    {
        var key = keys[game];
        foreach (var suffix in TestServerSuffixes)
        {
            if (key.Length <= suffix.Length || !key.EndsWith(suffix, StringComparison.Ordinal)) continue;
            var baseKey = key[..^suffix.Length];
            var baseGame = games.FirstOrDefault(o => !ReferenceEquals(o, game) && keys[o] == baseKey);
            if (baseGame is not null) return baseGame;
        }

        return null;
    }

    /// <summary>La clé sans l'année finale : « Football Manager 2024 » et « … 2023 » vont ensemble.</summary>
    private static string Family(string key)
    {
        if (key.Length > 4 && (key[^4..].StartsWith("19", StringComparison.Ordinal) || key[^4..].StartsWith("20", StringComparison.Ordinal))
            && key[^4..].All(char.IsAsciiDigit) && !char.IsAsciiDigit(key[^5]))
        {
            return key[..^4];
        }

        return key;
    }

    /// <summary>Lettres et chiffres seuls, en minuscules ; accents gardés.</summary>
    private static string Key(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "";
        var builder = new StringBuilder(name.Length);
        foreach (var ch in name.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch)) builder.Append(ch);
        }

        return builder.ToString();
    }
}
