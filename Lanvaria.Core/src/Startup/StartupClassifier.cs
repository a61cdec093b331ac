namespace Lanvaria.Core.Startup;

/// <summary>Ce que le classement dit d'une entrée.</summary>
public sealed record StartupClassification(StartupCategory Category, bool DoNotDisable, string Why)
{
    public string? Note { get; init; }

    /// <summary>L'entrée porte le nom d'une cible « ne pas désactiver » sans en être une.</summary>
    public bool SuspiciousName { get; init; }
}

/// <summary>
/// Classe une entrée avec <see cref="StartupRules"/> (docs/startup-rules.md) : d'abord les garde-fous
/// « ne pas désactiver », confirmés par le nom du fichier, ses arguments et son emplacement ; puis la
/// première règle dont un motif se trouve dans la ligne de commande ; sinon, inconnue.
/// </summary>
public sealed class StartupClassifier
{
    public const string UnknownWhy = "Aucune règle ne reconnaît cette entrée : vérifie son éditeur avant de décider.";

    private readonly StartupRules _rules;
    private readonly StartupTrustedRoots _roots = StartupTrustedRoots.ForThisMachine();

    public StartupClassifier(StartupRules rules) => _rules = rules;

    /// <param name="name">Le nom de l'entrée.</param>
    /// <param name="token">L'exécutable tel qu'écrit dans la commande, ou null.</param>
    /// <param name="args">Ses arguments.</param>
    public StartupClassification Classify(string name, string? token, string? args)
    {
        var exe = token?.Trim();
        var file = exe is null ? null : exe[(exe.LastIndexOfAny(['\\', '/']) + 1)..];
        var argText = (args ?? "").Trim();

        // Only a path that expands the same for every user can be confirmed in a trusted root.
        var path = StartupTrustedRoots.ExpandFixed(exe);
        foreach (var rule in _rules.DoNotDisable)
            if (FileMatches(rule, file, argText) && rule.Roots.Any(r => _roots.Contains(r, path)))
                return new StartupClassification(StartupCategory.Indispensable, true, rule.Reason);

        // The name or the file of a protected target, but not where that target lives.
        foreach (var rule in _rules.DoNotDisable)
            if (FileMatches(rule, file, argText) || rule.Names.Contains(name, StringComparer.OrdinalIgnoreCase))
                return new StartupClassification(StartupCategory.Inconnu, false,
                    $"Porte le nom de « {rule.Name} » sans se trouver à son emplacement habituel : vérifie d'où il vient.")
                { SuspiciousName = true };

        if (exe is { Length: > 0 })
        {
            var command = argText.Length == 0 ? exe : exe + " " + argText;
            foreach (var rule in _rules.Rules)
                if (rule.Patterns.Any(p => PatternMatches(p, command)))
                    return new StartupClassification(rule.Category, false, rule.Why) { Note = rule.Note };
        }
        return new StartupClassification(StartupCategory.Inconnu, false, UnknownWhy);
    }

    /// <summary>Le fichier est l'un de ceux du garde-fou et, s'il en donne, porte l'un de ses arguments (<c>""</c> = aucun).</summary>
    private static bool FileMatches(DoNotDisableRule rule, string? file, string args) =>
        file is not null
        && rule.Files.Contains(file, StringComparer.OrdinalIgnoreCase)
        && (rule.Args is null || rule.Args.Contains(args, StringComparer.OrdinalIgnoreCase));

    /// <summary>Sous-chaîne sans jokers ; un préfixe <c>=</c> demande la ligne de commande entière.</summary>
    private static bool PatternMatches(string pattern, string command) =>
        pattern.StartsWith('=')
            ? string.Equals(command, pattern[1..].Trim(), StringComparison.OrdinalIgnoreCase)
            : command.Contains(pattern, StringComparison.OrdinalIgnoreCase);
}
