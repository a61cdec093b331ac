using System.IO;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>
/// Installation réelle du nettoyage des caches, branchée sur la machine : les règles packagées
/// avec l'application, l'analyse qui ne touche rien (<see cref="CacheScanner"/>) et le nettoyeur
/// (<see cref="CleanExecutor"/>), journalisé dans la même base SQLite que les empreintes du
/// démarrage.
/// </summary>
public sealed class MachineCleaningBootstrap : ICleaningBootstrap
{
    /// <summary>Option de démonstration vidéo : des règles lues hors des fichiers packagés.</summary>
    public const string DemoRulesSwitch = "--demo-rules";

    /// <summary>
    /// Dernier recours si les garde-fous ne peuvent pas être construits : l'analyse et
    /// l'exécution restent alors interdites.
    /// </summary>
    public const string GuardUnavailable =
        "Nettoyage indisponible : impossible d'établir la liste des dossiers protégés.";

    readonly JournalRepository _journal;
    readonly string? _demoRulesDirectory;

    public MachineCleaningBootstrap(JournalRepository journal, string? demoRulesDirectory)
    {
        _journal = journal;
        _demoRulesDirectory = demoRulesDirectory;
    }

    public CleaningSetup Load()
    {
        // Les règles sont lues à part du garde-fou : l'aperçu reste donc affichable même si le
        // garde-fou plante.
        IReadOnlyList<CacheRule> rules = Array.Empty<CacheRule>();
        string? loadError = null;
        try
        {
            // Demo rules come from caches.json directly inside the demo folder. Otherwise they
            // come from the "rules" folder next to the executable.
            rules = _demoRulesDirectory is { } demo
                ? CacheRuleLoader.Load(Path.Combine(demo, "caches.json"))
                : CacheRuleLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules"));
        }
        catch (RuleFormatException ex)
        {
            loadError =
                "Le fichier de règles des caches est invalide. " + ex.Message +
                ". Corrige le fichier rules\\caches.json (ou supprime-le pour retrouver " +
                "la version d'origine) puis relance Lanvaria.";
        }
        catch (Exception)
        {
            loadError = "Les règles des caches n'ont pas pu être lues. Relance Lanvaria ; " +
                        "si ça se reproduit, réinstalle-le.";
        }

        // If the embedded rules cannot be read, builtIn stays null and Load carries on without
        // reporting it.
        IReadOnlyDictionary<string, CacheRule>? builtIn = null;
        try
        {
            builtIn = CacheRuleLoader.LoadEmbedded()
                .ToDictionary(r => r.Id, StringComparer.Ordinal);
        }
        catch (Exception)
        {
        }

        PathGuard? guard = null;
        ICacheScanService? scanner = null;
        ICleanRunner? runner = null;
        string? guardError = null;
        try
        {
            guard = PathGuard.ForCurrentUser();
            scanner = new CacheScanService(CacheScanner.ForCurrentMachine());
            runner = new ExecutorCleanRunner(
                new CleanExecutor(guard, _journal, CleanExecutor.DefaultDeleters, CleanExecutor.DefaultFreeSpace));
        }
        catch (Exception)
        {
            // Guard may already be set when a later constructor throws. All three are cleared so a
            // partial set never reaches CleaningSetup.
            guard = null;
            scanner = null;
            runner = null;
            guardError = GuardUnavailable;
        }

        return new CleaningSetup(rules, loadError, guard, guardError, scanner, runner, builtIn)
        {
            IsDemoRules = _demoRulesDirectory is not null,
        };
    }

    /// <summary>
    /// Le dossier demandé par l'option de démonstration vidéo : une chaîne vide si l'option n'a
    /// pas de valeur, null si l'option est absente.
    /// </summary>
    public static string? DemoRulesFrom(IReadOnlyList<string> args)
    {
        for (int i = 0; i < args.Count; i++)
        {
            if (!string.Equals(args[i], DemoRulesSwitch, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Only the first occurrence counts. As the last argument, the switch yields "", which
            // validation rejects as blank.
            return i + 1 < args.Count ? args[i + 1] : "";
        }
        return null;
    }

    /// <summary>
    /// Le dossier de <c>--demo-rules</c> une fois validé, sinon null ; en cas de refus,
    /// <paramref name="error"/> explique pourquoi Lanvaria démarre sur ses propres règles.
    /// </summary>
    public static string? ValidatedDemoRules(
        IReadOnlyList<string> args, string? localAppData, out string? error)
    {
        error = null;
        string? directory = DemoRulesFrom(args);
        if (directory is null)
        {
            return null;
        }
        if (TryValidateDemoRules(directory, localAppData, out string? accepted, out string? details))
        {
            return accepted;
        }
        error = details + " Lanvaria démarre sans les règles de démonstration.";
        return null;
    }

    public static bool TryValidateDemoRules(
        string? directory, string? localAppData, out string? accepted, out string? error)
    {
        accepted = null;
        error = null;
        try
        {
            // Relative paths and UNC paths ("\\" or "//") are refused before the file system is
            // touched. LOCALAPPDATA must also be absolute.
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathFullyQualified(directory) ||
                directory.StartsWith(@"\\", StringComparison.Ordinal) ||
                directory.StartsWith("//", StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(localAppData) || !Path.IsPathFullyQualified(localAppData))
            {
                error = "--demo-rules attend un dossier lanvaria-demo-… existant de ton " +
                        @"dossier temporaire (%LOCALAPPDATA%\Temp).";
                return false;
            }

            // Avant toute résolution, aucun segment logique sous Temp ne doit être un lien ou
            // une jonction.
            string logicalDemo = Path.GetFullPath(directory).TrimEnd('\\');
            if (!Directory.Exists(logicalDemo))
            {
                error = "--demo-rules refusé : « " + directory +
                        " » n'existe pas. Crée le dossier lanvaria-demo-…, puis relance Lanvaria.";
                return false;
            }
            string logicalTempRoot = Path.Combine(Path.GetFullPath(localAppData), "Temp")
                .TrimEnd('\\');
            // This logical check runs only when the given path is already under Temp. Other paths
            // are left to the real-path check below. Temp itself is never tested, because
            // FirstLink starts below it.
            if (logicalDemo.StartsWith(logicalTempRoot + "\\", StringComparison.OrdinalIgnoreCase))
            {
                string logicalRelative = logicalDemo[(logicalTempRoot.Length + 1)..];
                if (FirstLink(logicalTempRoot, logicalRelative) is { } logicalLink)
                {
                    error = "--demo-rules refusé : « " + logicalLink + " » est un lien " +
                            "ou une jonction, crée un vrai dossier lanvaria-demo-…, puis relance Lanvaria.";
                    return false;
                }
            }
            // Both sides are resolved, so a Temp folder that is itself redirected still compares
            // correctly with the real demo path.
            if (!RealPath.TryResolve(logicalTempRoot, out string? tempRoot) ||
                !RealPath.TryResolve(logicalDemo, out string? resolved))
            {
                error =
                    "--demo-rules refusé : l'emplacement réel de « " + directory +
                    " » n'a pas pu être établi.";
                return false;
            }

            tempRoot = tempRoot.TrimEnd('\\');
            resolved = resolved.TrimEnd('\\');
            string expectedPrefix = tempRoot + @"\";
            // The first segment below Temp must start with "lanvaria-demo-".
            // Temp\lanvaria-demo-1\rules passes, but Temp\other\lanvaria-demo-1 and Temp itself do
            // not.
            if (!resolved.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase) ||
                !resolved[expectedPrefix.Length..].Split('\\')[0].StartsWith(
                    "lanvaria-demo-", StringComparison.OrdinalIgnoreCase))
            {
                error =
                    $"--demo-rules refusé : « {directory} » n'est pas sous {expectedPrefix}" +
                    "lanvaria-demo-…, crée les règles de démonstration là, puis relance Lanvaria.";
                return false;
            }

            // Sur le chemin réel aussi, ni un lien ni une jonction ne doit servir à charger des
            // règles.
            string relative = resolved[expectedPrefix.Length..];
            if (FirstLink(tempRoot, relative) is { } link)
            {
                error = "--demo-rules refusé : « " + link + " » est un lien ou une jonction, " +
                        "crée un vrai dossier lanvaria-demo-…, puis relance Lanvaria.";
                return false;
            }
            // The resolved path is returned, not the argument, so the rules are loaded from the
            // location that was checked.
            accepted = resolved;
            return true;
        }
        catch (Exception)
        {
            // Chemin invalide ou illisible : Lanvaria démarre sur ses propres règles.
            error = @"--demo-rules attend un dossier lanvaria-demo-… existant de ton " +
                    @"dossier temporaire (%LOCALAPPDATA%\Temp).";
            accepted = null;
            return false;
        }
    }

    /// <summary>
    /// Premier segment du chemin <paramref name="relative"/> sous <paramref name="root"/> que
    /// Windows marque comme lien ou jonction, sinon null. Le fichier caches.json au bout est
    /// examiné aussi ; un segment absent est ignoré.
    /// </summary>
    static string? FirstLink(string root, string relative)
    {
        // A missing segment, including caches.json, is skipped here. Any other error, such as
        // access denied, reaches the caller's catch and refuses the folder.
        string current = root;
        foreach (string part in relative.Split('\\', StringSplitOptions.RemoveEmptyEntries)
                                        .Append("caches.json"))
        {
            current = Path.Combine(current, part);
            FileAttributes attributes;
            try
            {
                attributes = File.GetAttributes(current);
            }
            catch (Exception ex) when (ex is FileNotFoundException
                                       or DirectoryNotFoundException)
            {
                continue;
            }
            // The reparse-point flag covers both symbolic links and junctions.
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                return current;
            }
        }
        return null;
    }
}
