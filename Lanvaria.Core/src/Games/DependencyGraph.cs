using Lanvaria.Core.Caches;

namespace Lanvaria.Core.Games;

/// <summary>Un outil de jeu qui dépend d'un jeu installé, avec la phrase qui le dit.</summary>
public sealed record GameDependent(string ToolName, string Message);

/// <summary>
/// Quels outils de <c>dependencies.json</c> dépendent d'un jeu : l'outil dont la clé ini
/// (<see cref="DependencyRule.IniFile"/>, <see cref="DependencyRule.IniKey"/>) désigne le dossier
/// du jeu ou un chemin dessous, ou l'outil présent à <see cref="DependencyRule.ToolPath"/> pour
/// un jeu dont le nom contient <see cref="DependencyRule.GameNameContains"/>. Les chemins des
/// règles passent par le <see cref="PathExpander"/>.
/// </summary>
public sealed class DependencyGraph
{
    private readonly DependencyRules _rules;
    private readonly PathExpander _expander;
    private readonly bool _cacheIniReads;
    private readonly Dictionary<DependencyRule, IReadOnlyList<string>> _iniTargets = new(ReferenceEqualityComparer.Instance);
    private readonly List<string> _notes = new();

    /// <param name="cacheIniReads">Vrai pour lire chaque fichier ini une seule fois pour tous les
    /// jeux ; faux pour le relire à chaque question.</param>
    public DependencyGraph(DependencyRules rules, PathExpander expander, bool cacheIniReads)
    {
        _rules = rules;
        _expander = expander;
        _cacheIniReads = cacheIniReads;
    }

    /// <summary>Ce qui n'a pas pu être vérifié (fichier illisible, accès refusé), sans doublons.</summary>
    public IReadOnlyList<string> Notes
    {
        get { lock (_notes) { return [.. _notes.Concat(_expander.Notes).Distinct()]; } }
    }

    /// <summary>Les outils qui dépendent de ce jeu, dans l'ordre des règles.</summary>
    public IReadOnlyList<GameDependent> DependentsOf(InstalledGame game)
    {
        var folders = new[] { game.InstallPath }.Concat(game.AdditionalInstallPaths)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Normalize)
            .ToList();

        var dependents = new List<GameDependent>();
        foreach (var rule in _rules.Tools)
        {
            if (rule.IniFile is not null && rule.IniKey is not null)
            {
                if (folders.Count > 0 && IniTargets(rule).Any(t => folders.Any(f => IsAtOrUnder(t, f))))
                {
                    dependents.Add(new GameDependent(rule.ToolName,
                        $"{rule.ToolName} utilise ce jeu : il ne fonctionnera plus une fois le jeu désinstallé."));
                }
            }
            else if (rule.ToolPath is not null && rule.GameNameContains is not null
                && (game.Name ?? "").Contains(rule.GameNameContains, StringComparison.OrdinalIgnoreCase)
                && Expand(rule, rule.ToolPath).Count > 0)
            {
                dependents.Add(new GameDependent(rule.ToolName,
                    $"{rule.ToolName} est installé pour ce jeu : il ne servira plus une fois le jeu désinstallé."));
            }
        }

        return dependents;
    }

    /// <summary>Les valeurs de la clé dans chaque fichier ini trouvé, lues une fois si le cache est demandé.</summary>
    private IReadOnlyList<string> IniTargets(DependencyRule rule)
    {
        if (!_cacheIniReads) return ReadIniTargets(rule);
        lock (_iniTargets)
        {
            if (!_iniTargets.TryGetValue(rule, out var targets))
            {
                targets = ReadIniTargets(rule);
                _iniTargets[rule] = targets;
            }

            return targets;
        }
    }

    private List<string> ReadIniTargets(DependencyRule rule)
    {
        var targets = new List<string>();
        foreach (var file in Expand(rule, rule.IniFile!))
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(file);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                AddNote($"{rule.ToolName} : le fichier « {file} » n'a pas pu être lu, ce qui en dépend n'est pas vérifié.");
                continue;
            }

            foreach (var line in lines)
            {
                var text = line.Trim();
                var equals = text.IndexOf('=');
                if (equals <= 0 || text[0] is ';' or '#' or '[') continue;
                if (!text[..equals].Trim().Equals(rule.IniKey, StringComparison.OrdinalIgnoreCase)) continue;
                var value = text[(equals + 1)..].Trim().Trim('"').Trim();
                if (value.Length > 0) targets.Add(Normalize(value));
            }
        }

        return targets;
    }

    private IReadOnlyList<string> Expand(DependencyRule rule, string pattern)
    {
        var result = _expander.Expand(pattern);
        foreach (var denied in result.AccessDenied)
        {
            AddNote($"{rule.ToolName} : accès refusé à « {denied} », ce qui en dépend n'est pas vérifié.");
        }

        return result.Paths;
    }

    private void AddNote(string note)
    {
        lock (_notes)
        {
            if (!_notes.Contains(note)) _notes.Add(note);
        }
    }

    private static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\');

    /// <summary>Le chemin est le dossier lui-même ou se trouve dessous, à la casse près.</summary>
    private static bool IsAtOrUnder(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase)
        || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);
}
