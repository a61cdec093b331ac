/*
 * Turns a JSON rules text into a DependencyRules list in which each tool takes one of two forms:
 * an ini file and key, or a tool path and a game-name fragment. Load reads a file and hands the
 * text to Parse. LoadDefault passes the embedded text, Load and Parse to RulesFileRestore, and
 * LoadEmbedded parses the manifest resource directly. Parse checks the root, the version and the
 * tools array, then calls Rule for each item, which reads trimmed, non-blank strings through Text
 * and Pattern. Every format problem becomes a RuleFormatException carrying FileId and a location
 * such as tools[2].iniKey.
 */
using System.Text.Json;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Games;

/// <summary>well-known gaming-tool dependencies (<c>rules/dependencies.json</c>).
///
/// Schema: <c>{ "version": 1, "tools": [ { "name": "...", "iniFile": "...", "iniKey": "..." }
///            | { "name": "...", "toolPath": "...", "gameNameContains": "..." }, ... ] }</c>.
/// Indices in error messages are 1-based. The copy in the rules directory falls back to
/// the embedded rules (see <see cref="RulesFileRestore"/>): a damaged copy is recreated
/// from the defaults.</summary>
public static class DependencyRulesLoader
{
    /// <summary>
    /// The file name that LoadDefault hands to RulesFileRestore for the copy in the rules
    /// directory.
    /// </summary>
    public const string DefaultFileName = "dependencies.json";
    private const string ResourceName = "Lanvaria.Core.rules.dependencies.json";
    /// <summary>
    /// The file id passed to every RuleFormatException raised here, whatever the path actually
    /// read.
    /// </summary>
    private const string FileId = "dependencies.json";

    /// <summary>Loads a rules file. Missing/unreadable file → <see cref="RuleFormatException"/>.</summary>
    public static DependencyRules Load(string jsonPath)
    {
        string text;
        try
        {
            text = File.ReadAllText(jsonPath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            // Only these five exception kinds are wrapped, with the location "fichier". Any other
            // exception from the read escapes unchanged.
            throw new RuleFormatException(FileId, "fichier",
                $"impossible de lire « {jsonPath} » ({e.Message})");
        }
        return Parse(text);
    }

    /// <summary>Loads the copy in the rules directory, recreating it from the embedded defaults
    /// if it can't be loaded. Throws <see cref="RuleFormatException"/> if even the
    /// embedded copy is corrupt.</summary>
    public static DependencyRules LoadDefault(string rulesDirectory) => LoadDefault(rulesDirectory, null);

    /// <summary>Same as <see cref="LoadDefault(string)"/>, with a callback run before the
    /// copy gets restored.</summary>
    internal static DependencyRules LoadDefault(string rulesDirectory, Action? beforeRestore) =>
        RulesFileRestore.LoadDefault(rulesDirectory, DefaultFileName, FileId,
            EmbeddedJson, Load, Parse, beforeRestore);

    /// <summary>Loads the defaults shipped with the binary.</summary>
    public static DependencyRules LoadEmbedded() => Parse(EmbeddedJson());

    private static string EmbeddedJson()
    {
        // A missing resource raises InvalidOperationException rather than RuleFormatException, so
        // callers catching format errors will not see it.
        using var stream = typeof(DependencyRulesLoader).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Copie embarquée de dependencies.json introuvable.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static DependencyRules Parse(string json)
    {
        JsonDocument doc;
        try
        {
            // The shared Options accept comments and trailing commas. A JsonException is rethrown
            // under the location "json".
            doc = JsonDocument.Parse(json, Options);
        }
        catch (JsonException e)
        {
            throw new RuleFormatException(FileId, "json", "JSON invalide : " + e.Message);
        }
        // The document is disposed when the loop ends. The rules only hold strings copied out by
        // GetString, not JsonElements.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new RuleFormatException(FileId, "json", "un objet { \"version\", \"tools\" } est attendu");
            // The version must be a JSON number that fits an Int32 and equals 1. A string "1", a
            // missing version or 2 all fail with the same message.
            if (!root.TryGetProperty("version", out var version)
                || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var v) || v != 1)
                throw new RuleFormatException(FileId, "version", "seule la version 1 est prise en charge");
            // An absent tools property and one that is not an array get separate messages. An
            // empty array is accepted and yields an empty rule list.
            if (!root.TryGetProperty("tools", out var tools))
                throw new RuleFormatException(FileId, "tools", "tableau requis");
            if (tools.ValueKind != JsonValueKind.Array)
                throw new RuleFormatException(FileId, "tools", "tableau attendu");

            var list = new List<DependencyRule>();
            // Names are compared after the trim done in Text and without regard to case, so " Foo
            // " and "foo" collide.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var i = 0;
            foreach (var item in tools.EnumerateArray())
            {
                // The counter is incremented before it is used, so the first item is tools[1] and
                // error indices are 1-based.
                i++;
                var rule = Rule(item, $"tools[{i}]");
                if (!seen.Add(rule.ToolName))
                    throw new RuleFormatException(FileId, $"tools[{i}].name",
                        "outil « " + rule.ToolName + " » en double");
                list.Add(rule);
            }
            return new DependencyRules(list);
        }
    }

    private static DependencyRule Rule(JsonElement item, string at)
    {
        if (item.ValueKind != JsonValueKind.Object)
            throw new RuleFormatException(FileId, at,
                "un objet { \"name\", \"iniFile\", \"iniKey\" } ou { \"name\", \"toolPath\", \"gameNameContains\" } est attendu");
        var name = Text(item, "name", at)
            ?? throw new RuleFormatException(FileId, at + ".name", "texte requis, non vide");
        // The form is chosen by the mere presence of either key of a pair. An item with only
        // iniFile still takes the ini form and then fails at .iniKey. An item with iniFile and
        // toolPath, or with neither pair, fails here.
        var iniForm = item.TryGetProperty("iniFile", out _) || item.TryGetProperty("iniKey", out _);
        var toolForm = item.TryGetProperty("toolPath", out _) || item.TryGetProperty("gameNameContains", out _);
        if (iniForm == toolForm)
            throw new RuleFormatException(FileId, at,
                "exactement une des deux formes : un objet { \"name\", \"iniFile\", \"iniKey\" } " +
                "ou { \"name\", \"toolPath\", \"gameNameContains\" } est attendu");

        if (iniForm)
        {
            var iniFile = Pattern(item, "iniFile", at);
            var iniKey = Text(item, "iniKey", at) ?? throw new RuleFormatException(FileId,
                at + ".iniKey", "texte requis, non vide");
            // Refuses characters that carry meaning in ini syntax: the key/value separator, line
            // breaks, section brackets and comment marks.
            if (iniKey.IndexOfAny(['=', '\r', '\n', '[', ']', ';', '#']) >= 0)
                throw new RuleFormatException(FileId, at + ".iniKey",
                    "« " + iniKey + " » : nom de clé ini invalide");
            return new DependencyRule(name, iniFile, iniKey, null, null);
        }

        var toolPath = Pattern(item, "toolPath", at);
        var gameNameContains = Text(item, "gameNameContains", at)
            ?? throw new RuleFormatException(FileId, at + ".gameNameContains", "texte requis, non vide");
        return new DependencyRule(name, null, null, toolPath, gameNameContains);
    }

    /// <summary>
    /// Reads a required path field and has PathExpander.TryValidatePattern check it; its problem
    /// text becomes the error message. The trimmed raw pattern is returned, not an expanded path.
    /// </summary>
    private static string Pattern(JsonElement item, string field, string at)
    {
        var raw = Text(item, field, at)
            ?? throw new RuleFormatException(FileId, at + "." + field, "chemin requis, non vide");
        if (!PathExpander.TryValidatePattern(raw, out var problem))
            throw new RuleFormatException(FileId, at + "." + field, problem);
        return raw;
    }

    /// <summary>
    /// Returns null only when the field is absent. A present value that is not a string or is blank
    /// throws here, so the callers' "?? throw" fires only for a missing field.
    /// </summary>
    private static string? Text(JsonElement item, string field, string at)
    {
        if (!item.TryGetProperty(field, out var v)) return null;
        if (v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString()))
            throw new RuleFormatException(FileId, at + "." + field, "texte requis, non vide");
        return v.GetString()!.Trim();
    }

    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true
    };
}
