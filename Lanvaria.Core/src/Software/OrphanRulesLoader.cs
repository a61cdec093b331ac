/*
 * Reads the orphans.json rule file into an OrphanRules record, turning every problem into a
 * RuleFormatException that carries the file id, a field path such as systemFolders[2].name, and a
 * French message. Load reads a path and LoadEmbedded reads the manifest resource; both hand the
 * text to Parse. LoadDefault passes the default file name, the embedded reader and both Load and
 * Parse to RulesFileRestore. Parse accepts only an object whose version is 1, then builds each
 * section through small validators. Every list entry is trimmed, and blank entries are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;

using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Software;

/// <summary>Lecture de <c>orphans.json</c>, comme <c>OrphanRules.Parse</c> côté <c>.ps1</c> — même rôle que <see cref="ReferenceTableLoader"/>, un schéma de plus.</summary>
public static class OrphanRulesLoader {
    public const string DefaultFileName = "orphans.json";

    /// <summary>
    /// Manifest resource name that EmbeddedJson opens; GetManifestResourceStream returns null when
    /// no resource has this exact name.
    /// </summary>
    private const string ResourceName = "Lanvaria.Core.rules.orphans.json";
    /// <summary>
    /// File id that every RuleFormatException raised here reports, whichever path was actually
    /// read.
    /// </summary>
    private const string FileId = "orphans.json";

    /// <summary>
    /// Trailing commas and comments are skipped, so a hand-edited file with comments still parses
    /// instead of failing as invalid JSON.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new() { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

    public static OrphanRules Load(string jsonPath) {
        string text;
        // Only read failures (I/O, access or security) become a RuleFormatException that names the
        // path; any other exception propagates unchanged.
        try { text = File.ReadAllText(jsonPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) {
            throw new RuleFormatException(FileId, "fichier", $"impossible de lire « {jsonPath} » ({ex.Message})");
        }
        return Parse(text);
    }

    public static OrphanRules LoadDefault(string rulesDirectory) => LoadDefault(rulesDirectory, null);

    /// <summary>
    /// Internal overload that takes a callback for RulesFileRestore; the public overload passes
    /// null.
    /// </summary>
    internal static OrphanRules LoadDefault(string rulesDirectory, Action? beforeRestore)
        => RulesFileRestore.LoadDefault(rulesDirectory, DefaultFileName, FileId, EmbeddedJson, Load, Parse, beforeRestore);

    public static OrphanRules LoadEmbedded() => Parse(EmbeddedJson());

    /// <summary>
    /// A missing resource is reported with InvalidOperationException, not RuleFormatException,
    /// because no rule text exists to blame.
    /// </summary>
    private static string EmbeddedJson() {
        using Stream stream = typeof(OrphanRulesLoader).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Copie embarquée de " + FileId + " introuvable.");
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    public static OrphanRules Parse(string json) {
        JsonDocument document;
        try { document = JsonDocument.Parse(json, Options); }
        catch (JsonException ex) { throw new RuleFormatException(FileId, "json", "JSON invalide : " + ex.Message); }

        // The record is built inside the using block, and GetString returns new strings, so
        // nothing in the result refers to the disposed document.
        using (document) {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new RuleFormatException(FileId, "json", "un objet { \"version\", \"systemFolders\", … } est attendu");

            // The version must be a JSON number that fits an Int32 and equals 1; a quoted "1", a 2
            // or a missing field are all rejected.
            if (!root.TryGetProperty("version", out JsonElement v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int version) || version != 1)
                throw new RuleFormatException(FileId, "version", "seule la version 1 est prise en charge");

            // Arguments are evaluated left to right, so with several broken sections the first
            // error reported comes from systemFolders, then neverCandidates, and so on.
            return new OrphanRules(
                SystemFolders(root),
                StringArray(root, "neverCandidates"),
                Aliases(root),
                PersonalDataNames(root),
                StringArray(root, "personalDataMarkers"),
                FilePatterns(root),
                StringArray(root, "modpackMarkers"));
        }
    }

    /// <summary><c>systemFolders</c> : une chaîne nue, ou <c>{ "name": …, "locations": [ … ] }</c>. Absence des emplacements = <em>tous les disques</em>.</summary>
    private static IReadOnlyList<SystemFolderRule> SystemFolders(JsonElement root) {
        if (!root.TryGetProperty("systemFolders", out JsonElement element))
            throw new RuleFormatException(FileId, "systemFolders", "tableau requis");
        if (element.ValueKind != JsonValueKind.Array)
            throw new RuleFormatException(FileId, "systemFolders", "tableau attendu");
        List<SystemFolderRule> rules = [];
        // The index is incremented before building the path, so error paths count from 1: the
        // first element is systemFolders[1].
        int index = 0;
        foreach (JsonElement item in element.EnumerateArray()) {
            index++;
            string at = "systemFolders[" + index + "]";
            switch (item.ValueKind) {
                case JsonValueKind.String:
                    // A bare string gets an empty location list, and SystemFolderRule.Matches
                    // skips the location check when that list is empty, so the rule applies
                    // everywhere.
                    rules.Add(new SystemFolderRule(FolderName(item.GetString(), at), []));
                    break;
                case JsonValueKind.Object: {
                    if (!item.TryGetProperty("name", out JsonElement nameElement) || nameElement.ValueKind != JsonValueKind.String)
                        throw new RuleFormatException(FileId, at + ".name", "texte requis, non vide");
                    string name = FolderName(nameElement.GetString(), at + ".name");
                    List<string> locations = [];
                    // An explicit empty "locations": [] also leaves the list empty and therefore
                    // means every location, just like an absent field.
                    if (item.TryGetProperty("locations", out JsonElement locationsElement)) {
                        if (locationsElement.ValueKind != JsonValueKind.Array)
                            throw new RuleFormatException(FileId, at + ".locations", "tableau attendu");
                        foreach (JsonElement location in locationsElement.EnumerateArray()) {
                            // Non-string elements become null and match nothing, so they fail
                            // below; matching is trimmed and case-insensitive, and the spelling
                            // from FolderLocations.All is stored.
                            string? raw = location.ValueKind == JsonValueKind.String ? location.GetString() : null;
                            string? known = FolderLocations.All.FirstOrDefault(k => string.Equals(k, raw?.Trim(), StringComparison.OrdinalIgnoreCase));
                            if (known is null)
                                throw new RuleFormatException(FileId, at + ".locations", "emplacements possibles : " + string.Join(", ", FolderLocations.All));
                            locations.Add(known);
                        }
                    }
                    rules.Add(new SystemFolderRule(name, locations));
                    break;
                }
                default:
                    throw new RuleFormatException(FileId, at, "un nom de dossier ou un objet { \"name\", \"locations\" } est attendu");
            }
        }
        return rules;
    }

    /// <summary>Un nom de dossier, au plus avec un joker en fin — pas un chemin : comparer avec <c>*</c> au milieu, ou un chemin, ne voudrait rien dire.</summary>
    private static string FolderName(string? raw, string at) {
        // A null value is treated as empty, so it fails the length check with the same message as
        // blank text.
        string name = raw?.Trim() ?? "";
        if (name.Length == 0) throw new RuleFormatException(FileId, at, "texte requis, non vide");
        int at_star = name.IndexOf('*');
        // Traces: "Temp*" passes; "*" fails because the name has length 1; "a*b" and "a**" fail
        // because their first star is not the last character.
        if (at_star >= 0 && (at_star != name.Length - 1 || name.Length == 1))
            throw new RuleFormatException(FileId, at, "« " + name + " » : un seul « * », en dernier, après au moins un caractère");
        if (name.IndexOfAny(['\\', '/']) >= 0)
            throw new RuleFormatException(FileId, at, "« " + name + " » : un nom de dossier, pas un chemin");
        return name;
    }

    /// <summary><c>aliases</c> : dossier → noms de programme ou d'éditeur. Un dossier qui y est prouve que le programme a été là.</summary>
    private static IReadOnlyDictionary<string, IReadOnlyList<string>> Aliases(JsonElement root) {
        if (!root.TryGetProperty("aliases", out JsonElement element))
            throw new RuleFormatException(FileId, "aliases", "objet requis");
        if (element.ValueKind != JsonValueKind.Object)
            throw new RuleFormatException(FileId, "aliases", "un objet { \"dossier\": [ \"programme ou éditeur\", … ] } est attendu");
        // Keys are compared case-insensitively after trimming, so "Foo" and " foo " count as the
        // same folder.
        Dictionary<string, IReadOnlyList<string>> result = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in element.EnumerateObject()) {
            string at = "aliases." + property.Name;
            if (string.IsNullOrWhiteSpace(property.Name))
                throw new RuleFormatException(FileId, at, "nom de dossier vide");
            if (property.Value.ValueKind != JsonValueKind.Array)
                throw new RuleFormatException(FileId, at, "tableau de noms attendu");
            IReadOnlyList<string> names = Strings(property.Value, at);
            if (names.Count == 0)
                throw new RuleFormatException(FileId, at, "au moins un nom de programme ou d'éditeur");
            // JsonDocument keeps repeated property names, so duplicates are only caught here by
            // TryAdd; the error path uses the untrimmed name.
            if (!result.TryAdd(property.Name.Trim(), names))
                throw new RuleFormatException(FileId, at, "dossier en double");
        }
        return result;
    }

    /// <summary><c>personalDataNames</c>, avec en repli <c>saveWarning</c> (l'ancienne liste) s'il manque : une règle personnelle plus ancienne, en cours d'édition, ne casse pas.</summary>
    private static IReadOnlyList<string> PersonalDataNames(JsonElement root) {
        // Only presence is tested here; a present field that is not an array still fails inside
        // StringArray.
        bool current = root.TryGetProperty("personalDataNames", out _);
        bool legacy = root.TryGetProperty("saveWarning", out _);
        if (!current && !legacy)
            throw new RuleFormatException(FileId, "personalDataNames", "tableau requis");
        List<string> names = [];
        if (current) names.AddRange(StringArray(root, "personalDataNames"));
        if (legacy) names.AddRange(StringArray(root, "saveWarning"));
        // With both lists present they are merged, current names first; Distinct keeps the first
        // occurrence of each case-insensitive duplicate.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Motifs <c>-like</c> sur le <em>nom</em> d'un fichier : un « / » ou « \ », pour le même piège que les caches — le motif ne valait que pour ce qui le précédait.</summary>
    private static IReadOnlyList<string> FilePatterns(JsonElement root) {
        IReadOnlyList<string> result = StringArray(root, "personalDataFilePatterns");
        foreach (string pattern in result) {
            // The colon is rejected too, so drive-qualified forms like "C:notes.txt" are refused
            // along with anything containing a slash or backslash.
            if (pattern.IndexOfAny(['\\', '/', ':']) >= 0)
                throw new RuleFormatException(FileId, "personalDataFilePatterns", "« " + pattern + " » : un motif de nom de fichier, pas un chemin");
        }
        return result;
    }

    private static IReadOnlyList<string> StringArray(JsonElement root, string field) {
        // A missing field and a field of the wrong kind give different messages; an empty array is
        // accepted.
        if (!root.TryGetProperty(field, out JsonElement element))
            throw new RuleFormatException(FileId, field, "tableau requis");
        if (element.ValueKind != JsonValueKind.Array)
            throw new RuleFormatException(FileId, field, "tableau attendu");
        return Strings(element, field);
    }

    private static IReadOnlyList<string> Strings(JsonElement array, string field) {
        List<string> result = [];
        foreach (JsonElement item in array.EnumerateArray()) {
            // Whitespace-only entries are rejected before trimming, so no stored entry is ever
            // empty.
            if (item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()))
                throw new RuleFormatException(FileId, field, "chaque élément doit être un texte non vide");
            result.Add(item.GetString()!.Trim());
        }
        return result;
    }
}
