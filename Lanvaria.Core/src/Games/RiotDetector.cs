using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// <summary>
/// Detects Riot Games installations.
/// <para>
/// The source is the per-machine metadata Riot keeps in
/// %ProgramData%\Riot Games\Metadata: one sub-folder per product
/// (valorant.live, league_of_legends.live...), each holding a
/// "&lt;product&gt;.product_settings.yaml" file. Its top-level
/// product_install_full_path is the install folder.
/// </para>
/// <para>
/// RiotClientInstalls.json is not read for the install path; it is only
/// cross-checked afterwards: an existing Riot install root known to it that no
/// detected game accounts for is reported in Notes.
/// </para>
/// <para>
/// The Riot Client and Vanguard folders are skipped. Products with no settings
/// file are reported in Notes, not listed. A game whose install folder is gone
/// and that has no uninstall key left is reported in Notes rather than listed.
/// </para>
/// </summary>
public sealed class RiotDetector : IGameDetector
{
    private readonly InstalledProgramsProvider _programs;
    private readonly string? _metadataDirectory;
    private readonly string? _clientInstallsFile;

    public RiotDetector(
        InstalledProgramsProvider programs,
        string? metadataDirectory = null,
        string? clientInstallsFile = null)
    {
        _programs = programs;
        _metadataDirectory = metadataDirectory;
        _clientInstallsFile = clientInstallsFile;
    }

    /// <summary>
    /// The folder where Riot keeps one descriptor sub-folder per product.
    /// </summary>
    public static string DefaultMetadataDirectory()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Riot Games", "Metadata");

    public static string DefaultClientInstallsFile()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Riot Games", "RiotClientInstalls.json");

    /// <summary>Product → display name. Unknown products get their folder name, tidied.</summary>
    public static IReadOnlyDictionary<string, string> Names { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["valorant.live"] = "VALORANT",
            ["league_of_legends.live"] = "League of Legends",
            ["league_of_legends.pbe"] = "League of Legends (PBE)",
            ["teamfighttactics.live"] = "Teamfight Tactics",
            ["teamfighttactics.pbe"] = "Teamfight Tactics (PBE)",
            ["bacon.live"] = "Legends of Runeterra",
            ["lion.live"] = "2XKO",
        };

    private static readonly JsonDocumentOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    public Launcher Launcher => Launcher.Riot;

    public GameDetectionResult Detect()
    {
        var warnings = new List<string>();
        var notes = new List<string>();
        var games = new List<InstalledGame>();

        try
        {
            var root = _metadataDirectory ?? DefaultMetadataDirectory();
            // No metadata folder means Riot has nothing installed here, so the result is empty and
            // carries no warning.
            if (!Directory.Exists(root))
                return GameDetectionResult.Empty;

            List<string> productDirs;
            try
            {
                // Sorted so that games, warnings and notes come out in the same order on every
                // run.
                productDirs = Directory.EnumerateDirectories(root)
                    .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception)
            {
                // Without the product list nothing can be detected, so this returns at once with a
                // single warning and skips Finish.
                return new GameDetectionResult(Array.Empty<InstalledGame>(), false,
                    [$"Dossier des produits Riot illisible : {root}. Un jeu Riot installé a pu être manqué."],
                    notes);
            }

            // Uninstall actions and sizes come from the uninstall keys.
            IReadOnlyList<InstalledProgram> programs = Array.Empty<InstalledProgram>();
            var complete = true;
            try
            {
                // If the uninstall entries cannot be read, detection goes on with an empty list.
                // Every game then gets the settings fallback, and the note below says so.
                programs = _programs.GetAll();
                complete = _programs.Complete;
            }
            catch (Exception)
            {
                complete = false;
            }

            var emptyProducts = new List<string>();
            foreach (var productDir in productDirs)
            {
                var product = Path.GetFileName(productDir);
                // "Riot Client" matches as well as "riot_client", since spaces become underscores.
                // Any folder name containing "vanguard" is skipped.
                if (IsNotAGame(product))
                    continue;

                string[] yamls;
                try
                {
                    yamls = Directory.EnumerateFiles(productDir, "*.product_settings.yaml")
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
                }
                catch (Exception)
                {
                    warnings.Add($"Dossier du produit Riot illisible : {product}. Un jeu Riot installé a pu être manqué.");
                    continue;
                }

                if (yamls.Length == 0)
                {
                    // Collected here so that all of them go into a single note instead of one note
                    // each.
                    emptyProducts.Add(product);
                    continue;
                }

                // Only the first settings file in name order is read, even when a folder holds
                // several.
                var game = ReadProduct(product, yamls[0], programs, warnings, notes);
                if (game is not null)
                    games.Add(game);
            }

            // Products without a settings file are reported, not listed.
            if (emptyProducts.Count > 0)
                notes.Add("Produits Riot sans fichier de réglages (non installés ou désinstallés) : "
                          + string.Join(", ", emptyProducts) + ".");

            if (!complete)
                notes.Add("La liste des programmes installés est incomplète : l'action de désinstallation de " +
                          "certains jeux Riot peut être celle des Applications installées de Windows.");

            // This has to run after the loop, because it compares Riot's install roots against the
            // games found.
            CrossCheckClientInstalls(
                _clientInstallsFile ?? DefaultClientInstallsFile(),
                games, warnings, notes);
        }
        catch (Exception)
        {
            // Games and notes gathered before the failure are kept and still go through Finish.
            warnings.Add("Les jeux Riot n'ont pas pu être lus en entier.");
        }

        return GameDetectorSupport.Finish(games, warnings, notes);
    }

    private static bool IsNotAGame(string product)
        => product.Replace(" ", "_").Equals("riot_client", StringComparison.OrdinalIgnoreCase)
           || product.Contains("vanguard", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads one settings file. Returns null when the product is not a
    /// resolvable game (folder gone, unreadable) — always with a warning or note.
    /// </summary>
    private static InstalledGame? ReadProduct(string product, string yamlFile,
        IReadOnlyList<InstalledProgram> entries, List<string> warnings, List<string> notes)
    {
        string text;
        try
        {
            text = GameDetectorSupport.ReadShared(yamlFile);
        }
        catch (Exception)
        {
            warnings.Add($"Réglages Riot illisibles : {yamlFile}.");
            return null;
        }

        var top = TopLevelValues(text);

        if (!top.TryGetValue("product_install_full_path", out var rawPath) || string.IsNullOrWhiteSpace(rawPath))
        {
            warnings.Add($"Réglages Riot sans product_install_full_path : {yamlFile}.");
            return null;
        }

        var path = GameDetectorSupport.NormalizeFolder(rawPath);
        if (path is null)
        {
            warnings.Add($"Réglages Riot avec un dossier d'installation inexploitable ({rawPath}) : {yamlFile}.");
            return null;
        }

        if (!Names.TryGetValue(product, out var name))
        {
            // Example: "foo_bar.live" gives "foo bar" for TitleCase. A name such as ".live" leaves
            // the basis empty, so the whole folder name is used.
            var basis = product.Split('.')[0].Replace('_', ' ').Trim();
            name = GameDetectorSupport.TitleCase(basis.Length == 0 ? product : basis);
            notes.Add($"Produit Riot inconnu : « {product} ». Son nom « {name} » est déduit du dossier.");
        }

        // The KeyName the product's uninstall entry is registered under.
        var entry = entries.FirstOrDefault(p => p.KeyName.Equals("Riot Game " + product, StringComparison.OrdinalIgnoreCase));
        // A blank uninstall string counts as no entry and gets the settings fallback.
        var action = entry is not null && !string.IsNullOrWhiteSpace(entry.UninstallString)
            ? new UninstallAction("command", entry.UninstallString.Trim())
            : GameDetectorSupport.SettingsFallback();

        var stale = GameDetectorSupport.StaleNote(Launcher.Riot, name, path);
        if (stale is not null)
        {
            // No install folder on a ready drive and no uninstall key left:
            // only the settings file remains, so the game is not listed.
            var riotRoot = top.TryGetValue("product_install_root", out var rootRaw)
                ? GameDetectorSupport.NormalizeFolder(rootRaw) : null;
            // The game is dropped only when both are true. If the uninstall key is still there, or
            // the drive is not ready, the game stays listed and carries the stale note.
            if (entry is null && GameDetectorSupport.IsGoneFromReadyDrive(path))
            {
                notes.Add(stale + " Aucune clé de désinstallation ne subsiste : « " + name + " » n'est pas listé.");
                return null;
            }
            notes.Add(riotRoot is null ? stale : stale + $" (racine Riot : {riotRoot})");
        }

        return new InstalledGame(
            Id: "riot:" + product,
            Name: name,
            Launcher: Launcher.Riot,
            InstallPath: path,
            SizeBytes: entry?.EstimatedSizeBytes ?? 0,
            LastPlayedUtc: null,
            Source: LastPlayedSource.Inconnu,
            Uninstall: action)
        {
            AppId = product,
            ManifestPath = yamlFile,
        };
    }

    /// <summary>
    /// First-level <c>key: value</c> pairs of one of Riot's settings files,
    /// which are YAML. Only the top level is read; indented lines, comments
    /// and list items are skipped.
    /// </summary>
    internal static Dictionary<string, string> TopLevelValues(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Strips a leading BOM. Splitting on '\n' and trimming '\r' handles both LF and CRLF
        // files.
        foreach (var rawLine in text.TrimStart('\uFEFF').Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length == 0 || char.IsWhiteSpace(line[0]) || line[0] is '#' or '-')
                continue;
            var colon = line.IndexOf(':');
            // Skips lines with no colon and lines that start with one.
            if (colon <= 0) continue;
            var key = line[..colon].Trim();
            // Keys made of other characters, such as quoted keys, are ignored.
            if (key.Length == 0 || key.Any(c => !(char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_')))
                continue;
            // TryAdd keeps the first occurrence of a repeated key.
            values.TryAdd(key, Unquote(line[(colon + 1)..]));
        }
        return values;
    }

    /// <summary>
    /// YAML scalar: quotes keep spaces, a bare value stops before a " #"
    /// comment.
    /// </summary>
    private static string Unquote(string raw)
    {
        var value = raw.Trim();
        if (value.Length == 0) return "";
        if (value[0] == '"')
        {
            // Double-quoted YAML escapes: only \\ and \" are un-escaped, so a
            // backslash in a Windows path is kept as it is.
            var sb = new StringBuilder();
            for (var i = 1; i < value.Length; i++)
            {
                // Example: "C:\\Riot Games\\VALORANT" gives C:\Riot Games\VALORANT, and "C:\Riot"
                // stays C:\Riot.
                if (value[i] == '\\' && i + 1 < value.Length && value[i + 1] is '"' or '\\')
                {
                    sb.Append(value[i + 1]);
                    i++;
                    continue;
                }
                // With no closing quote, the value runs to the end of the line.
                if (value[i] == '"')
                    break;
                sb.Append(value[i]);
            }
            return sb.ToString();
        }
        if (value[0] == '\'')
        {
            var close = value.IndexOf('\'', 1);
            // With no closing quote, everything after the opening quote is kept.
            return close >= 0 ? value[1..close] : value[1..];
        }
        // A '#' with no space before it stays in the value, so C:\Games#2 is kept whole.
        var comment = value.IndexOf(" #", StringComparison.Ordinal);
        return (comment >= 0 ? value[..comment] : value).Trim();
    }

    /// <summary>
    /// RiotClientInstalls.json lists Riot install roots under
    /// <c>associated_client</c>. An existing root that no detected game
    /// accounts for is reported. The file is read for that, not as the source
    /// of the install path.
    /// </summary>
    private static void CrossCheckClientInstalls(string file, List<InstalledGame> games,
        List<string> warnings, List<string> notes)
    {
        if (!File.Exists(file))
            return;
        try
        {
            using var doc = JsonDocument.Parse(GameDetectorSupport.ReadShared(file), JsonOptions);
            // A root that is not an object falls into the catch below and is reported as
            // unreadable.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                throw new JsonException("pas un objet");
            // With no associated_client object there is nothing to cross-check, and nothing is
            // reported.
            if (!doc.RootElement.TryGetProperty("associated_client", out var associated) ||
                associated.ValueKind != JsonValueKind.Object)
                return;
            foreach (var install in associated.EnumerateObject())
            {
                // The property names are the install roots; their values are not used.
                var dir = GameDetectorSupport.NormalizeFolder(install.Name);
                if (dir is null)
                    continue;
                // A root counts as covered when it is a game's folder, lies under one, or contains
                // one.
                var covered = games.Any(g =>
                    GameDetectorSupport.SameFolder(g.InstallPath, dir)
                    || GameDetectorSupport.IsUnder(g.InstallPath, dir)
                    || GameDetectorSupport.IsUnder(dir, g.InstallPath));
                // Roots that no longer exist on disk are not reported.
                if (!covered && Directory.Exists(dir))
                    notes.Add($"Riot connaît une installation sans fichier de réglages : {dir}. Ce n'est pas listé comme jeu.");
            }
        }
        catch (Exception)
        {
            warnings.Add($"RiotClientInstalls.json illisible : {file}. Un jeu Riot a pu être manqué.");
        }
    }
}
