/*
 * Turns the Startup module's rules JSON into an immutable StartupRules value: a "do not disable"
 * guard list followed by proposed category rules. Load reads a file on disk, LoadEmbedded reads
 * the copy compiled into the assembly, and LoadDefault hands both readers and Parse to
 * RulesFileRestore. Parse is strict: a malformed field stops loading with a RuleFormatException
 * carrying the file id, a path such as "rules[2].category" and a message, instead of skipping the
 * entry. Both lists share one case-insensitive name set, so a rule cannot reuse a guard's name.
 */
using System.Text.Json;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>Garde-fou « ne pas désactiver » (docs/startup-rules.md) : une cible connue ne peut pas être
/// proposée ici. Même domaine d'affaires que <see cref="StartupRule"/>.</summary>
public sealed record DoNotDisableRule(
    string Name,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Roots,
    IReadOnlyList<string> Names,
    string Reason,
    string? Comment)
{
    /// <summary>Arguments identifiants quand <see cref="Files"/> contient un exécutable générique (rundll32…) : le
    /// garde-fou ne couvre alors que ceux-ci. <c>null</c> = fichiers entiers protégés.</summary>
    public IReadOnlyList<string>? Args { get; init; }
}

/// <summary>Fichier de règles du module Démarrage : « ne pas désactiver » puis règles de catégorie
/// proposées. Contrat de chargement = schéma et ordre d'évaluation de docs/startup-rules.md.</summary>
public sealed record StartupRules(
    IReadOnlyList<DoNotDisableRule> DoNotDisable,
    IReadOnlyList<StartupRule> Rules)
{
    /// <summary>Repli embarqué si le fichier est illisible ou invalide : aucune règle (plus de match → une
    /// entrée ne peut pas être « proposée », voir docs/startup-rules.md).</summary>
    public static StartupRules Empty { get; } = new([], []);
}

/// <summary>Chargement de startup.json. Parse strict : valeur ou motif faible → erreur portant
/// le nom de la règle. La copie embarquée (rules/startup.json) est le repli et le modèle du schéma.</summary>
public static class StartupRulesLoader
{
    public const string DefaultFileName = "startup.json";
    private const string ResourceName = "Lanvaria.Core.rules.startup.json";
    /// <summary>
    /// Labels every error raised here, including when Load is given a path whose file name differs.
    /// </summary>
    private const string FileId = "startup.json";
    /// <summary>Garde-fou des sous-chaînes CommandLine (docs/startup-rules.md) : un motif plus court est une
    /// erreur de chargement, pas un match.</summary>
    public const int MinPatternLength = 3;

    /// <summary>
    /// Trailing commas and comments are accepted, so a hand-edited file with notes or a final comma
    /// still parses; other syntax errors surface as "json" errors.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
    };

    public static StartupRules Load(string jsonPath)
    {
        string json;
        // Only the listed I/O and path exceptions become a RuleFormatException under "fichier";
        // any other exception propagates unchanged.
        try { json = File.ReadAllText(jsonPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                         or System.Security.SecurityException
                                         or ArgumentException or NotSupportedException)
        { throw new RuleFormatException(FileId, "fichier", $"impossible de lire « {jsonPath} » ({ex.Message})"); }

        return Parse(json);
    }

    /// <summary>
    /// How the default file is chosen over the embedded copy is decided by RulesFileRestore; this
    /// class only supplies its readers and Parse.
    /// </summary>
    public static StartupRules LoadDefault(string rulesDirectory)
        => RulesFileRestore.LoadDefault(rulesDirectory, DefaultFileName, FileId, EmbeddedJson, Load, Parse, null);

    /// <summary>
    /// The embedded copy goes through the same strict Parse, so an invalid embedded copy throws
    /// like a user file.
    /// </summary>
    public static StartupRules LoadEmbedded() => Parse(EmbeddedJson());

    private static string EmbeddedJson()
    {
        // A missing resource throws InvalidOperationException, not RuleFormatException, so callers
        // catching only rule errors will not see it as a format problem.
        using var stream = typeof(StartupRulesLoader).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException("Copie embarquée de startup.json introuvable.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    public static StartupRules Parse(string json)
    {
        JsonDocument doc;
        // Syntax errors are mapped here; every later check works on a syntactically valid
        // document.
        try { doc = JsonDocument.Parse(json, Options); }
        catch (JsonException ex) { throw new RuleFormatException(FileId, "json", "JSON invalide : " + ex.Message); }

        // Disposing releases the document's buffers; every value kept from it is first copied out
        // as a string.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new RuleFormatException(FileId, "json", $"un objet {{ \"version\", \"doNotDisable\", \"rules\" }} est attendu");
            // The version must be a JSON number equal to the integer 1; the text "1" is rejected
            // because its kind is String.
            if (!root.TryGetProperty("version", out var versionEl) || versionEl.ValueKind != JsonValueKind.Number
                || !versionEl.TryGetInt32(out var version) || version != 1)
                throw new RuleFormatException(FileId, "version", "seule la version 1 est prise en charge");

            // Shared by both loops: a guard named "Steam" followed by a rule named "steam" is
            // reported as a duplicate on the rule.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var doNotDisable = new List<DoNotDisableRule>();
            // Positions are 1-based: the third guard is reported as "doNotDisable[3]".
            var n = 0;
            foreach (var item in Array(root, "doNotDisable"))
            {
                n++;
                var at = $"doNotDisable[{n}]";
                if (item.ValueKind != JsonValueKind.Object) throw new RuleFormatException(FileId, at, "objet attendu");
                var name = Required(item, "name", at);
                if (!seen.Add(name)) throw new RuleFormatException(FileId, at + ".name", $"« {name} » en double");
                // Arguments are checked in order (files, roots, names, reason, comment), then args
                // in the initializer, so the first failing field is the one reported.
                doNotDisable.Add(new DoNotDisableRule(
                    name,
                    Files(item, at),
                    Roots(item, at),
                    Names(item, at),
                    Required(item, "reason", at),
                    Optional(item, "comment", at))
                { Args = ArgsList(item, at) });
            }

            var rules = new List<StartupRule>();
            // The counter restarts so rule positions are numbered from 1 independently of the
            // guards.
            n = 0;
            foreach (var item in Array(root, "rules"))
            {
                n++;
                var at = $"rules[{n}]";
                if (item.ValueKind != JsonValueKind.Object) throw new RuleFormatException(FileId, at, "objet attendu");
                var name = Required(item, "name", at);
                if (!seen.Add(name)) throw new RuleFormatException(FileId, at + ".name", $"« {name} » en double");
                var rawCategory = Required(item, "category", at);
                // Only the exact-case names Launcher, Overlay and Outil pass. Numeric text such as
                // "2" could parse to one of those values, so a leading digit is rejected
                // separately; Required has already ensured the text is non-empty.
                if (!Enum.TryParse<StartupCategory>(rawCategory, ignoreCase: false, out var category)
                    || category is not (StartupCategory.Launcher or StartupCategory.Overlay or StartupCategory.Outil)
                    || char.IsDigit(rawCategory[0]))
                    throw new RuleFormatException(FileId, at + ".category", "Launcher, Overlay ou Outil attendu (Indispensable est réservé à doNotDisable)");
                rules.Add(new StartupRule(name, category, Patterns(item, at), Required(item, "why", at), Optional(item, "note", at)));
            }
            return new StartupRules(doNotDisable, rules);
        }
    }

    /// <summary>
    /// Both arrays must be present, but an empty array is accepted and yields an empty list.
    /// </summary>
    private static JsonElement.ArrayEnumerator Array(JsonElement root, string field)
    {
        if (!root.TryGetProperty(field, out var el)) throw new RuleFormatException(FileId, field, "tableau requis");
        if (el.ValueKind != JsonValueKind.Array) throw new RuleFormatException(FileId, field, "tableau attendu");
        return el.EnumerateArray();
    }

    /// <summary>Motifs CommandLine : sous-chaînes sans jokers, sauf un préfixe <c>=</c> pour une chaîne entière.
    /// Garde-fou : au moins <see cref="MinPatternLength"/> caractères, barres obliques inverses des bords non comptées.</summary>
    private static IReadOnlyList<string> Patterns(JsonElement item, string at)
    {
        // The list is required and cannot be empty.
        var path = at + ".patterns";
        if (!item.TryGetProperty("patterns", out var el) || el.ValueKind != JsonValueKind.Array)
            throw new RuleFormatException(FileId, path, "liste de motifs requise");
        var list = new List<string>();
        foreach (var p in el.EnumerateArray())
        {
            if (p.ValueKind != JsonValueKind.String) throw new RuleFormatException(FileId, path, "motif texte attendu");
            var raw = p.GetString()!.Trim();
            // Length is measured on the core: "=ab" gives core "ab" and fails, while "\\abc\\"
            // gives "abc" and passes. Only whitespace trimming is stored; the '=' prefix and edge
            // backslashes stay in the pattern.
            var core = raw.StartsWith('=') ? raw[1..].Trim() : raw.Trim('\\');
            if (core.Length < MinPatternLength || raw.Contains('\0'))
                throw new RuleFormatException(FileId, path, $"« {raw} » : motif trop court (au moins {MinPatternLength} caractères)");
            list.Add(raw);
        }
        // An empty array fails here, after the loop, with its own message.
        if (list.Count == 0) throw new RuleFormatException(FileId, path, "au moins un motif");
        return list;
    }

    private static List<string> Strings(JsonElement item, string name, string at, bool required)
    {
        var path = at + "." + name;
        // A missing optional list yields an empty list; a missing required one throws through the
        // throw expression.
        if (!item.TryGetProperty(name, out var el)) return required ? throw new RuleFormatException(FileId, path, "liste requise") : [];
        if (el.ValueKind != JsonValueKind.Array) throw new RuleFormatException(FileId, path, "liste attendue");
        var list = new List<string>();
        foreach (var s in el.EnumerateArray())
        {
            // Each element must be a non-blank string; it is stored trimmed.
            if (s.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(s.GetString()))
                throw new RuleFormatException(FileId, path, "texte non vide attendu");
            list.Add(s.GetString()!.Trim());
        }
        // A present but empty array is accepted only when the list is optional.
        if (required && list.Count == 0) throw new RuleFormatException(FileId, path, "au moins un élément");
        return list;
    }

    // Noms de fichiers exacts, sans chemin ni « = ».
    private static IReadOnlyList<string> Files(JsonElement item, string at)
    {
        // The extension check needs at least a dot and one character: "vgtray.exe" has ".exe",
        // while "vgtray" and "vgtray." have an empty extension and fail.
        var files = Strings(item, "files", at, required: true);
        foreach (var f in files)
            if (!StartupPaths.IsPlainSegment(f) || f.IndexOfAny(['\\', '=']) >= 0
                || Path.GetExtension(f).Length < 2 || f.Length > 260)
                throw new RuleFormatException(FileId, at + ".files", $"« {f} » : nom de fichier exact attendu (« vgtray.exe »)");
        return files;
    }

    private static IReadOnlyList<string> Roots(JsonElement item, string at)
    {
        var roots = Strings(item, "roots", at, required: true);
        foreach (var r in roots)
            if (!StartupTrustedRoots.IsValidSpec(r, out var why))
                throw new RuleFormatException(FileId, at + ".roots", $"« {r} » : {why}");
        return roots;
    }

    /// <summary>Arguments identifiants du garde-fou (rundll32…) : texte chacun ; <c>null</c> =
    /// champ absent, <c>[""]</c> = commande sans aucun argument.</summary>
    private static IReadOnlyList<string>? ArgsList(JsonElement item, string at)
    {
        // An absent field gives null; an empty array gives an empty list, which is not the same
        // value.
        if (!item.TryGetProperty("args", out var el)) return null;
        var path = at + ".args";
        if (el.ValueKind != JsonValueKind.Array) throw new RuleFormatException(FileId, path, "liste de textes attendue");
        var list = new List<string>();
        foreach (var s in el.EnumerateArray())
        {
            // Unlike Strings, empty text is allowed here and marks a command with no arguments;
            // whitespace-only text becomes "" after trimming.
            if (s.ValueKind != JsonValueKind.String || s.GetString()!.Contains('\0'))
                throw new RuleFormatException(FileId, path, "texte attendu (\"\" pour « sans option »)");
            list.Add(s.GetString()!.Trim());
        }
        return list;
    }

    private static IReadOnlyList<string> Names(JsonElement item, string at)
    {
        // Names are optional. Because Strings trims them first, the minimum length applies to the
        // trimmed text.
        var names = Strings(item, "names", at, required: false);
        foreach (var n in names)
            if (n.Length < MinPatternLength || n.Contains('\0'))
                throw new RuleFormatException(FileId, at + ".names", $"« {n} » : nom trop court (au moins {MinPatternLength} caractères)");
        return names;
    }

    /// <summary>
    /// Missing, null, non-string and blank values all get the same message.
    /// </summary>
    private static string Required(JsonElement item, string field, string at)
        => Optional(item, field, at) ?? throw new RuleFormatException(FileId, at + "." + field, "texte requis, non vide");

    private static string? Optional(JsonElement item, string field, string at)
    {
        // An explicit JSON null counts as absent, so "comment": null is accepted as an omitted
        // comment.
        if (!item.TryGetProperty(field, out var el) || el.ValueKind == JsonValueKind.Null) return null;
        if (el.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(el.GetString()))
            throw new RuleFormatException(FileId, at + "." + field, "texte requis, non vide");
        return el.GetString()!.Trim();
    }
}
