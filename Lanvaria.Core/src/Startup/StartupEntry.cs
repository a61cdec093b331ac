namespace Lanvaria.Core.Startup;

/// <summary>
/// Une entrée de démarrage telle que la lecture l'a trouvée : où elle vit, ce qu'elle lance, son état
/// et sa classification.
/// </summary>
public sealed class StartupEntry
{
    public StartupEntry(string name, string command, StartupSource source, bool enabled, StartupCategory category,
                        bool doNotDisable, string why, bool writable, bool machineScope)
    {
        Name = name;
        Command = command;
        Source = source;
        Enabled = enabled;
        Category = category;
        DoNotDisable = doNotDisable;
        Why = why;
        CanToggle = writable;
        MachineScope = machineScope;
    }

    /// <summary>Le nom de la valeur Run, du fichier du dossier Démarrage, ou le chemin de la tâche.</summary>
    public string Name { get; }

    /// <summary>La commande montrée.</summary>
    public string Command { get; }

    public StartupSource Source { get; }

    /// <summary>État lu dans <c>StartupApproved</c> (ou dans la tâche).</summary>
    public bool Enabled { get; }

    public StartupCategory Category { get; }

    /// <summary>Cible reconnue par un garde-fou « ne pas désactiver ».</summary>
    public bool DoNotDisable { get; }

    /// <summary>L'explication de la classification.</summary>
    public string Why { get; }

    /// <summary>Lanvaria peut écrire l'état de cette entrée (faux pour une tâche planifiée).</summary>
    public bool CanToggle { get; }

    /// <summary>Entrée commune à tous les utilisateurs.</summary>
    public bool MachineScope { get; }

    /// <summary>L'exécutable lancé, en chemin absolu, ou null.</summary>
    public string? ExecutablePath { get; init; }

    /// <summary>L'exécutable existe ; null quand il n'a pas pu être vérifié.</summary>
    public bool? ExecutableExists { get; init; }

    public string? Publisher { get; init; }

    public string? Note { get; init; }

    /// <summary>Le nom d'une cible connue, porté par un fichier qui n'est pas à son emplacement.</summary>
    public bool SuspiciousName { get; init; }

    /// <summary>L'empreinte qui reconnaît l'entrée d'une lecture à l'autre ; null pour une tâche.</summary>
    public string? Identity { get; init; }

    /// <summary>
    /// Le nom lisible : le dernier segment d'une tâche, le nom d'un raccourci sans <c>.lnk</c> ni
    /// <c>.url</c>. Un script garde son extension.
    /// </summary>
    public string DisplayName => Source switch
    {
        StartupSource.TachePlanifiee => Leaf(Name),
        StartupSource.DossierUtilisateur or StartupSource.DossierCommun
            when Name.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
              || Name.EndsWith(".url", StringComparison.OrdinalIgnoreCase) => Name[..^4],
        _ => Name,
    };

    /// <summary>Le dernier segment d'un chemin de tâche (<c>\Éditeur\Tâche</c> → <c>Tâche</c>), ou le nom entier.</summary>
    public static string Leaf(string name)
    {
        var trimmed = name.TrimEnd('\\');
        var leaf = trimmed[(trimmed.LastIndexOf('\\') + 1)..];
        return leaf.Length == 0 ? name : leaf;
    }
}

/// <summary>Un changement d'état fait par Lanvaria, à retenir et à pouvoir défaire.</summary>
public sealed record StartupChange(
    StartupSource Source,
    string Name,
    string Command,
    bool EnabledBefore,
    bool EnabledAfter,
    DateTime ChangedUtc);
