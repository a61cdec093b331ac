namespace Lanvaria.Core.Checkup;

/// <summary>
/// Délais et points d'injection du check-up. Les valeurs par défaut conviennent à la machine
/// réelle ; les tests remplacent l'horloge et le test d'existence de fichier.
/// </summary>
public sealed record CheckupOptions
{
    /// <summary>Délai de chaque contrôle (hors mises à jour Windows).</summary>
    public TimeSpan PerCheckTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>Délai accordé à nvidia-smi, ajouté à celui du contrôle Resizable BAR.</summary>
    public TimeSpan NvidiaSmiTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Délai du contrôle des mises à jour Windows.</summary>
    public TimeSpan UpdatesTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>Délai global ; zéro ou négatif = aucun plafond global.</summary>
    public TimeSpan TotalTimeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Horloge UTC, pour l'âge des pilotes et du BIOS.</summary>
    public Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;

    /// <summary>Test d'existence d'un fichier (recherche de nvidia-smi).</summary>
    public Func<string, bool> FileExists { get; init; } = File.Exists;
}
