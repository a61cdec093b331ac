/*
 * Reads cache rules from a JSON file or from the copy embedded in the assembly, and turns them
 * into a validated list of CacheRule. Load reads the file text and hands it to Parse. LoadDefault
 * passes the file name, FileId, the embedded-resource reader, Load and Parse as delegates to
 * RulesFileRestore. Parse checks the root object, version and rules array, then builds each rule
 * with ParseRule and the field helpers. Any format problem ends in a RuleFormatException that
 * names a rule identifier and a field.
 */
using System.Reflection;
using System.Text.Json;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Caches;

/// <summary>Charge et valide les règles de caches : fichier utilisateur (<c>caches.json</c>) ou copie embarquée.</summary>
public static class CacheRuleLoader
{
    /// <summary>Nom du fichier des règles dans le dossier des règles.</summary>
    public const string DefaultFileName = "caches.json";
    /// <summary>
    /// Manifest resource name read by EmbeddedJson, which throws InvalidOperationException if the
    /// assembly does not contain it.
    /// </summary>
    private const string ResourceName = "Lanvaria.Core.rules.caches.json";
    /// <summary>
    /// Identifier reported in errors that concern the whole document rather than one rule.
    /// </summary>
    private const string FileId = "(fichier)";

    /// <summary>Charge un fichier JSON de règles. Lève <see cref="RuleFormatException"/> si le format est invalide.</summary>
    public static IReadOnlyList<CacheRule> Load(string jsonPath)
    {
        string json;
        // Only read, access and security failures become RuleFormatException; any other exception
        // from File.ReadAllText propagates as it is.
        try
        {
            json = File.ReadAllText(jsonPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new RuleFormatException(FileId, "fichier", $"impossible de lire « {jsonPath} » ({e.Message})");
        }

        return Parse(json);
    }

    /// <summary>
    /// Prépare les règles à utiliser depuis le dossier des règles, avec la copie embarquée en secours.
    /// </summary>
    public static IReadOnlyList<CacheRule> LoadDefault(string rulesDirectory) =>
        LoadDefault(rulesDirectory, beforeRestore: null);

    /// <summary>
    /// Overload that adds a beforeRestore callback, passed unchanged to RulesFileRestore; the
    /// public overload passes null.
    /// </summary>
    internal static IReadOnlyList<CacheRule> LoadDefault(string rulesDirectory, Action? beforeRestore) =>
        RulesFileRestore.LoadDefault(rulesDirectory, DefaultFileName, FileId, EmbeddedJson, Load, Parse, beforeRestore);

    /// <summary>Propose les règles embarquées dans le programme.</summary>
    public static IReadOnlyList<CacheRule> LoadEmbedded() => Parse(EmbeddedJson());

    private static string EmbeddedJson()
    {
        using var stream = typeof(CacheRuleLoader).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Copie embarquée de caches.json introuvable.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// Trailing commas and comments are accepted so hand-edited files still parse; any other syntax
    /// error is still reported as invalid JSON.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    /// <summary>Catégories reconnues.</summary>
    public static readonly IReadOnlyList<string> Categories =
    [
        "Système Windows", "Carte graphique", "Jeux et launchers", "Navigateurs",
        "Applications", "Développement", "Émulateurs", "Corbeille et système",
    ];

    /// <summary>Lit le JSON (version 1). Lève <see cref="RuleFormatException"/> en cas d'erreur.</summary>
    public static IReadOnlyList<CacheRule> Parse(string json)
    {
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(json, Options);
        }
        catch (JsonException e)
        {
            throw new RuleFormatException(FileId, "json", "JSON invalide : " + e.Message);
        }

        // GetString returns independent strings, so the returned rules do not depend on the
        // document once it is disposed.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new RuleFormatException(FileId, "json", "un objet { \"version\", \"rules\" } est attendu");
            // The version must be a JSON number that fits in Int32 and equals 1, so "1" as a
            // string or 1.5 is rejected.
            if (!root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var v) || v != 1)
                throw new RuleFormatException(FileId, "version", "seule la version 1 est prise en charge");
            if (!root.TryGetProperty("rules", out var array) || array.ValueKind != JsonValueKind.Array)
                throw new RuleFormatException(FileId, "rules", "un tableau de règles est attendu");

            var rules = new List<CacheRule>();
            // Identifiers are compared ignoring case: "Temp" after "temp" is a duplicate, and the
            // error names the second rule's id.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var count = 0;
            foreach (var element in array.EnumerateArray())
            {
                // One-based position, used to locate errors raised before the rule's id has been
                // read.
                count++;
                var rule = ParseRule(element, $"(règle n° {count})");
                if (!ids.Add(rule.Id))
                    throw new RuleFormatException(rule.Id, "id", "identifiant en double");
                rules.Add(rule);
            }

            return rules;
        }
    }

    /// <summary>
    /// Fields are checked in a fixed order and the first failure is thrown. The id is read first
    /// and labelled by position; every later error is labelled by that id.
    /// </summary>
    private static CacheRule ParseRule(JsonElement e, string position)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw new RuleFormatException(position, "rule", "un objet est attendu");

        var id = RequiredText(e, "id", position);
        var name = RequiredText(e, "name", id);
        var category = RequiredText(e, "category", id);
        // Category matching is ordinal and case-sensitive, so "navigateurs" is rejected.
        if (!Categories.Contains(category))
            throw new RuleFormatException(id, "category", "catégories possibles : " + string.Join(", ", Categories));
        var description = RequiredText(e, "description", id);
        var consequence = RequiredText(e, "consequence", id);
        // Risk and mode are lower-cased before matching, so "Safe" or "recycleBin" are accepted.
        var risk = RequiredText(e, "risk", id).ToLowerInvariant() switch
        {
            "safe" => RiskLevel.Safe, "decide" => RiskLevel.Decide, "risky" => RiskLevel.Risky,
            _ => throw new RuleFormatException(id, "risk", "valeurs possibles : safe, decide, risky"),
        };
        var mode = RequiredText(e, "mode", id).ToLowerInvariant() switch
        {
            "contents" => RuleMode.Contents, "folder" => RuleMode.Folder,
            "recyclebin" => RuleMode.RecycleBin, "infoonly" => RuleMode.InfoOnly,
            _ => throw new RuleFormatException(id, "mode", "valeurs possibles : contents, folder, recycleBin, infoOnly"),
        };

        // The paths key must be present in every mode, even as an empty array. Each pattern is
        // validated before the mode-specific count rules below.
        var paths = StringArray(e, "paths", id, required: true);
        foreach (var pattern in paths)
        {
            if (!PathExpander.TryValidatePattern(pattern, out var reason))
                throw new RuleFormatException(id, "paths", reason!);
        }
        // Contents and folder modes need at least one path and recycleBin needs none. InfoOnly
        // accepts any number of paths.
        if ((mode is RuleMode.Contents or RuleMode.Folder) && paths.Count == 0)
            throw new RuleFormatException(id, "paths", "au moins un chemin est requis pour ce mode");
        if (mode == RuleMode.RecycleBin && paths.Count != 0)
            throw new RuleFormatException(id, "paths", "le mode recycleBin n'a pas de chemins (tableau vide)");

        var processes = StringArray(e, "processes", id, required: false);
        foreach (var process in processes)
        {
            // A bare name such as "chrome" passes; "chrome.exe" or "C:\apps\chrome" is rejected.
            if (process.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || process.IndexOfAny(['\\', '/']) >= 0)
                throw new RuleFormatException(id, "processes", $"« {process} » : nom du processus sans « .exe » ni chemin");
        }

        // The field is mandatory. A true value is allowed only when the risk is safe.
        var permanentAllowed = Bool(e, "permanentDeleteAllowed", id);
        if (permanentAllowed && risk != RiskLevel.Safe)
            throw new RuleFormatException(id, "permanentDeleteAllowed", "réservé aux caches sans risque");

        // A blank command becomes null, so an infoOnly rule whose command is "   " fails here.
        var officialCommand = OptionalText(e, "officialCommand", id);
        if (mode == RuleMode.InfoOnly && officialCommand is null)
            throw new RuleFormatException(id, "officialCommand", "une règle infoOnly doit donner la commande officielle à copier");

        // Rebuilds and requiresAdmin are read only at construction, so a missing one still throws,
        // after all earlier checks have passed.
        return new CacheRule(id, name, category, paths, description, risk,
            Rebuilds: Bool(e, "rebuilds", id), Consequence: consequence,
            Processes: processes, OfficialCommand: officialCommand,
            RequiresAdmin: Bool(e, "requiresAdmin", id),
            PermanentDeleteAllowed: permanentAllowed, Mode: mode);
    }

    /// <summary>
    /// A missing field, a non-string value or a whitespace-only value throws; the value returned is
    /// trimmed. When reading "id", the id argument carries the position label.
    /// </summary>
    private static string RequiredText(JsonElement e, string field, string id)
    {
        if (!e.TryGetProperty(field, out var value) || value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new RuleFormatException(id, field, "texte requis, non vide");
        return value.GetString()!.Trim();
    }

    /// <summary>
    /// An absent field, null or a blank string yields null. A number or any other non-string kind
    /// throws.
    /// </summary>
    private static string? OptionalText(JsonElement e, string field, string id)
    {
        if (!e.TryGetProperty(field, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new RuleFormatException(id, field, "texte ou null attendu");
        var text = value.GetString();
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    /// <summary>
    /// Booleans are mandatory: an absent field and a value like the string "true" each throw, with
    /// different messages.
    /// </summary>
    private static bool Bool(JsonElement e, string field, string id) => e.TryGetProperty(field, out var value)
        ? (value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean()
            : throw new RuleFormatException(id, field, "true ou false attendu"))
        : throw new RuleFormatException(id, field, "true ou false requis");

    /// <summary>
    /// When the field is absent, an optional array yields an empty list and a required one throws.
    /// An empty array passes even when required; each element must be a non-blank string and is
    /// trimmed.
    /// </summary>
    private static IReadOnlyList<string> StringArray(JsonElement e, string field, string id, bool required)
    {
        if (!e.TryGetProperty(field, out var value))
        {
            if (required)
                throw new RuleFormatException(id, field, "tableau requis");
            return [];
        }

        if (value.ValueKind != JsonValueKind.Array)
            throw new RuleFormatException(id, field, "tableau attendu");
        var list = new List<string>();
        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                throw new RuleFormatException(id, field, "chaque élément doit être un texte non vide");
            list.Add(item.GetString()!.Trim());
        }

        return list;
    }
}
