using System.Globalization;
using System.Text;

namespace Lanvaria.Core.Software;

/// <summary>
/// Compares folder names (Local/Roaming) against the names of installed software.
/// Deliberately lenient: a match means "probably linked to something", and the
/// cost of a false positive is a file left behind, not a file deleted.
/// </summary>
public sealed class NameMatcher
{
    public const int MinContainedLength = 4;

    public const int MinTokenLength = 3;

    private readonly Dictionary<string, IReadOnlyList<string>> _aliases =
        new(StringComparer.Ordinal);

    private readonly HashSet<string> _never = new(StringComparer.OrdinalIgnoreCase);

    public NameMatcher(OrphanRules rules)
    {
        foreach (var (key, values) in rules.Aliases)
        {
            var normalized = Normalize(key);
            // A key made only of punctuation normalizes to "" and is dropped.
            if (normalized.Length == 0)
            {
                continue;
            }

            // Keys that normalize to the same text, such as "Foo-Bar" and "foobar", have their
            // targets appended rather than overwritten.
            _aliases[normalized] = _aliases.TryGetValue(normalized, out var existing)
                ? existing.Concat(values).ToList()
                : values;
        }

        foreach (var name in rules.NeverCandidates)
        {
            // Both stored names and looked-up names are trimmed, and they are compared ignoring
            // case.
            _never.Add(name.Trim());
        }
    }

    /// <summary>Reduces a name to 'letters and digits, lowercased', stripping diacritics.</summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        var sb = new StringBuilder(s.Length);
        foreach (var c in RemoveDiacritics(s))
        {
            // Everything except letters and digits is dropped, so "Notepad++" becomes "notepad".
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Usual legal forms and filler words appended to publisher names.
    /// </summary>
    private static readonly HashSet<string> PublisherSuffixes = new(StringComparer.Ordinal)
    {
        "inc", "llc", "ltd", "gmbh", "corp", "corporation", "co", "sa", "sas", "ab", "bv",
        "srl", "limited", "software", "technologies", "team", "the",
    };

    /// <summary>Normalization for publishers: word by word, legal forms removed.</summary>
    public static string NormalizePublisher(string? s)
    {
        var words = Tokens(s).Where(t => !PublisherSuffixes.Contains(t)).ToList();
        // If every word is a legal form or filler, the full normalized name is kept so the
        // publisher never becomes empty. For example, "Team Ltd" becomes "teamltd".
        return words.Count > 0 ? string.Concat(words) : Normalize(s);
    }

    /// <summary>
    /// Word runs: splits where capitalization changes (Riot Games -> riot, games),
    /// keeps digits together, removes accents.
    /// </summary>
    public static IReadOnlyList<string> Tokens(string? s)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(s))
        {
            return tokens;
        }

        // Boundaries are tested on the stripped text, so clean[i - 1] and clean[i + 1] index the
        // same string as i.
        var clean = RemoveDiacritics(s);
        var current = new StringBuilder();

        void Flush()
        {
            if (current.Length > 0)
            {
                tokens.Add(current.ToString().ToLowerInvariant());
            }

            current.Clear();
        }

        for (var i = 0; i < clean.Length; i++)
        {
            var c = clean[i];
            if (!char.IsLetterOrDigit(c))
            {
                Flush();
                continue;
            }

            if (current.Length > 0)
            {
                var prev = clean[i - 1];
                var next = i + 1 < clean.Length ? clean[i + 1] : '\0';
                // The acronym rule needs the next character to be lowercase, so "NVDAControl"
                // splits before "C". The '\0' sentinel is never lowercase, so a trailing capital
                // never splits.
                var boundary =
                    char.IsDigit(prev) != char.IsDigit(c) // licence1 -> licence, 1
                    || (char.IsLower(prev) && char.IsUpper(c)) // RiotGames -> riot, games
                    || (char.IsUpper(prev) && char.IsUpper(c) && char.IsLower(next)); // NVDAControl -> nvda, control (acronym)
                if (boundary)
                {
                    Flush();
                }
            }

            current.Append(c);
        }

        Flush();
        return tokens;
    }

    /// <summary>
    /// MSIX name: "Microsoft.WindowsCalculator_8wekyb3d8bbwe", "5319275A.WhatsAppDesktop".
    /// </summary>
    public static IReadOnlyList<string> AppxNameParts(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return [];
        }

        // Everything from the first '_' on is dropped before splitting on dots.
        return name.Split('_')[0].Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// MSIX publisher as a certificate distinguished name:
    /// "CN=Microsoft Corporation, O=Microsoft Corporation, ...". Returns the comparable
    /// names (CN and O), never the OU or the certificate ID, which are not names. Falls
    /// back to the raw value when it is not a distinguished name.
    /// </summary>
    public static IReadOnlyList<string> AppxPublisherNames(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher))
        {
            return [];
        }

        // A publisher with no '=' is not a distinguished name and is compared as given.
        if (!publisher.Contains('='))
        {
            return [publisher.Trim()];
        }

        var names = new List<string>();
        foreach (var raw in SplitDistinguishedName(publisher))
        {
            var separator = raw.IndexOf('=');
            // A piece with no key before '=' is skipped.
            if (separator <= 0)
            {
                continue;
            }

            var key = raw[..separator].Trim();
            var value = raw[(separator + 1)..].Trim().Trim('"').Trim();
            if (value.Length == 0)
            {
                continue;
            }

            if (key.Equals("CN", StringComparison.OrdinalIgnoreCase) || key.Equals("O", StringComparison.OrdinalIgnoreCase))
            {
                // CN and O often carry the same name, and each distinct name is kept once.
                if (!names.Contains(value, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(value);
                }
            }
        }

        return names;
    }

    private static IEnumerable<string> SplitDistinguishedName(string dn)
    {
        var sb = new StringBuilder();
        var quoted = false;
        foreach (var c in dn)
        {
            // Commas between quotes do not split. The quote characters stay in the piece and are
            // trimmed by the caller.
            if (c == '"')
            {
                quoted = !quoted;
            }

            if (c == ',' && !quoted)
            {
                yield return sb.ToString();
                sb.Clear();
            }
            else
            {
                sb.Append(c);
            }
        }

        if (sb.Length > 0)
        {
            yield return sb.ToString();
        }
    }

    private static string RemoveDiacritics(string s)
    {
        // FormD splits "é" into "e" plus a combining mark, which is removed. Letters with no
        // canonical decomposition are kept as they are.
        var formD = s.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var c in formD)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
            {
                sb.Append(c);
            }
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// AnyExecutable checks these as case-insensitive suffixes and answers false for a null list.
    /// </summary>
    private static readonly string[] ExecutableExtensions = [".exe", ".dll"];

    /// <summary>
    /// Generic words poison both directions: "Cache" inside every "... Cache", and a
    /// shared product line ("Minecraft") inside every game's own "Minecraft Launcher".
    /// </summary>
    private static readonly HashSet<string> GenericWords = new(StringComparer.Ordinal)
    {
        "cache", "caches", "data", "userdata", "updater", "update", "updates", "launcher",
        "helper", "service", "services", "temp", "tmp", "log", "logs", "config", "settings",
        "user", "users", "files", "backup", "backups", "crash", "crashes", "crashpad",
        "reports", "persistent", "local", "roaming", "client", "app", "apps", "application",
        "desktop", "bit", "version", "edition", "setup", "install", "installer", "uninstall",
        "runtime", "plugin", "plugins", "component", "components", "tool", "tools",
        "utility", "for", "and", "beta", "preview", "stable", "portable", "free", "build",
    };

    /// <summary>
    /// A tool's folder names its executable more often than the tool itself
    /// ("Notepad++" since "Notepad++.exe"). Some products ship their binaries as .dll
    /// only: WebView2Runtime lays out "WebView2Loader.dll" under \Microsoft\, where
    /// only the directory "Microsoft" matches the product name.
    /// </summary>
    internal static bool AnyExecutable(IEnumerable<string>? names) =>
        names?.Any(n => ExecutableExtensions.Any(e => n.EndsWith(e, StringComparison.OrdinalIgnoreCase))) == true;

    internal static string? Compare(NameForm folder, NameForm name)
    {
        foreach (var a in folder.Forms)
        {
            foreach (var b in name.Forms)
            {
                if (a == b)
                {
                    return "même nom";
                }

                // Containment: only on strong names (both >= 4 characters).
                if (Math.Min(a.Length, b.Length) >= MinContainedLength
                    && (a.Contains(b, StringComparison.Ordinal) || b.Contains(a, StringComparison.Ordinal)))
                {
                    return "nom contenu dans l'autre";
                }
            }
        }

        // Same significant words: DarkRAID inside "RaidSetup", Microsoft_Corporation's
        // "Microsoft Corporation" inside "CN=Microsoft Corporation, O=Microsoft Corporation".
        if (folder.Significant.Count > 0 && folder.Significant.IsSubsetOf(name.AllTokens))
        {
            return "mêmes mots";
        }

        // This is the mirror test, so a short installed name like "Riot" still links to a folder
        // like "Riot Client Data". Its empty-set guard is there for the same reason.
        if (name.Significant.Count > 0 && name.Significant.IsSubsetOf(folder.AllTokens))
        {
            return "mêmes mots";
        }

        return null;
    }

    /// <summary>True if the folder name and the (raw or composite) name match.</summary>
    public static bool NamesMatch(string? folderName, string? name, bool nameIsPublisher = false) =>
        Compare(new NameForm(folderName, false), new NameForm(name, nameIsPublisher)) != null;

    public bool IsNeverCandidate(string folderName) => _never.Contains(folderName.Trim());

    /// <summary>
    /// The installed names, normalized once: orphan detection and the explanation panel
    /// otherwise recompute every Normalize/Tokens call for each of the few thousand
    /// installed entries, for each folder or key.
    /// </summary>
    public sealed class InstalledNames
    {
        internal InstalledNames(IReadOnlyList<(AssociationRule Rule, string Name, NameForm Form)> entries) =>
            Entries = entries;

        internal IReadOnlyList<(AssociationRule Rule, string Name, NameForm Form)> Entries { get; }
    }

    public static InstalledNames Index(InstalledSnapshot installed)
    {
        // Find returns the first entry that matches, so this order decides which rule is reported:
        // program names, then publishers, extra installs, then packages.
        var entries = new List<(AssociationRule Rule, string Name, NameForm Form)>();
        foreach (var program in installed.Programs)
        {
            // Display names flagged as resource references are not indexed, but their publisher
            // still is.
            if (!program.NameIsResourceReference && !string.IsNullOrWhiteSpace(program.DisplayName))
            {
                entries.Add((AssociationRule.ProgramName, program.DisplayName, new NameForm(program.DisplayName, false)));
            }

            if (!string.IsNullOrWhiteSpace(program.Publisher))
            {
                entries.Add((AssociationRule.ProgramPublisher, $"{program.DisplayName} (éditeur {program.Publisher})", new NameForm(program.Publisher, true)));
            }
        }

        foreach (var extra in installed.ExtraInstalls)
        {
            if (!string.IsNullOrWhiteSpace(extra.Name))
            {
                entries.Add((AssociationRule.ExtraInstall, $"{extra.Name} ({extra.Source})", new NameForm(extra.Name, false)));
            }

            if (!string.IsNullOrWhiteSpace(extra.Publisher))
            {
                entries.Add((AssociationRule.ExtraInstall, $"{extra.Name} ({extra.Source}, éditeur {extra.Publisher})", new NameForm(extra.Publisher, true)));
            }
        }

        foreach (var appx in installed.Appx)
        {
            var label = $"paquet {appx.Name}";
            // The full dotted name before '_' is indexed as well as each part, for example
            // "Microsoft.WindowsCalculator" plus "Microsoft" and "WindowsCalculator".
            var topName = string.IsNullOrWhiteSpace(appx.Name) ? "" : appx.Name.Split('_')[0];
            if (topName.Length > 0)
            {
                entries.Add((AssociationRule.AppxName, label, new NameForm(topName, false)));
            }

            foreach (var part in AppxNameParts(appx.Name))
            {
                // Without this check, a name with no dot would be indexed twice.
                if (!part.Equals(topName, StringComparison.OrdinalIgnoreCase))
                {
                    entries.Add((AssociationRule.AppxName, label, new NameForm(part, false)));
                }
            }

            foreach (var publisher in AppxPublisherNames(appx.Publisher))
            {
                entries.Add((AssociationRule.AppxPublisher, $"{label} (éditeur {publisher})", new NameForm(publisher, true)));
            }
        }

        return new InstalledNames(entries);
    }

    internal sealed class NameForm
    {
        public NameForm(string? original, bool publisher)
        {
            Original = original;
            var sameName = Normalize(original);
            var forms = new List<string>();
            if (sameName.Length > 0)
            {
                forms.Add(sameName);
            }

            if (publisher)
            {
                var withoutSuffix = NormalizePublisher(original);
                // A publisher gets a second form only when stripping legal forms changes it. For
                // example, "Riot Games, Inc." gives "riotgamesinc" and "riotgames".
                if (withoutSuffix.Length > 0 && withoutSuffix != sameName)
                {
                    forms.Add(withoutSuffix);
                }
            }

            Forms = forms;
            var tokens = Tokens(original);
            AllTokens = tokens.ToHashSet(StringComparer.Ordinal);
            // AllTokens keeps generic words so the other side's subset test can still find them.
            // Significant drops words under three characters, generic words, and, for publishers,
            // legal forms.
            Significant = tokens.Where(t => t.Length >= MinTokenLength && !GenericWords.Contains(t) && !(publisher && PublisherSuffixes.Contains(t))).ToHashSet(StringComparer.Ordinal);
        }

        public string? Original { get; }

        public IReadOnlyList<string> Forms { get; }

        public HashSet<string> AllTokens { get; }

        public HashSet<string> Significant { get; }
    }

    /// <summary>
    /// This rebuilds the index on every call. For repeated lookups, call Index once and pass the
    /// result.
    /// </summary>
    public NameMatch? Find(string folderName, InstalledSnapshot installed) =>
        Find(folderName, Index(installed));

    /// <summary>
    /// Strict association of a file or registry name, for the extra checks: equal
    /// well-known names, or all of at least two significant words found among the other
    /// name's words ("cloudlink png"), never a substring, so that "Terraria" remains
    /// unrelated to "TerrariaTogether".
    /// </summary>
    public NameMatch? FindStrict(string name, InstalledNames names)
    {
        var form = new NameForm(name, false);
        // A name that is empty after normalizing, shorter than three characters, or a generic word
        // on its own is never associated.
        if (form.Forms.Count == 0 || form.Forms[0].Length < 3
            || GenericWords.Contains(form.Forms[0]))
        {
            return null;
        }

        foreach (var (rule, display, other) in names.Entries)
        {
            if (form.Forms.Any(other.Forms.Contains))
            {
                return new NameMatch(rule, display, "même nom");
            }

            // This requires at least two significant words, where Compare accepts one. There is no
            // containment test, so "Terraria" against "TerrariaTogether" gives forms that differ
            // and a single word, and no match.
            if (form.Significant.Count >= 2 && form.Significant.IsSubsetOf(other.AllTokens))
            {
                return new NameMatch(rule, display, "mêmes mots");
            }
        }

        return null;
    }

    public NameMatch? Find(string folderName, InstalledNames names)
    {
        var forms = new NameForm(folderName, false);
        foreach (var (rule, display, other) in names.Entries)
        {
            if (Compare(forms, other) is { } how)
            {
                return new NameMatch(rule, display, how);
            }
        }

        // Aliases are tried only after no direct match. The folder name is normalized the same way
        // as the keys stored in the constructor.
        if (_aliases.TryGetValue(Normalize(folderName), out var targets))
        {
            foreach (var target in targets)
            {
                var targetForms = new NameForm(target, false);
                foreach (var (_, display, other) in names.Entries)
                {
                    if (Compare(targetForms, other) != null)
                    {
                        // The rule reported is Alias, while the display text is the installed
                        // entry the alias target matched.
                        return new NameMatch(AssociationRule.Alias, display, $"alias « {folderName} » → « {target} »");
                    }
                }
            }
        }

        return null;
    }
}
