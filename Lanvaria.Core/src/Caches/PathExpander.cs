using System.IO.Enumeration;
using System.Text.RegularExpressions;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Caches;

/// <summary>
/// Expands cache-rule patterns into existing paths, evaluated against the real machine.
///
/// Bases: environment variables, the system's well-known folders (%SystemRoot%/%WINDIR%...),
/// {Drives} (fixed local drives) and {SteamLibraries} (the library folders handed in by the
/// caller). Wildcards are restricted to one segment at a time so the expansion set is finite
/// and identical for preview and execution (S4). Symbolic links are never followed inside a
/// pattern (D5). ADR-008.
/// </summary>
public sealed class PathExpander
{
    public const string SteamLibrariesToken = "{SteamLibraries}";
    public const string DrivesToken = "{Drives}";

    /// <summary>
    /// Access errors must surface as exceptions so they are reported as denied rather than silently
    /// skipped. Hidden and system entries are enumerated too, since the default options would skip
    /// them. Only one level is read per wildcard segment.
    /// </summary>
    private static readonly EnumerationOptions WildcardOptions = new()
    {
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.None,
    };

    /// <summary>
    /// Parentheses are allowed so that ProgramFiles(x86) is a valid name.
    /// </summary>
    private static readonly Regex VariableName = new(@"^[A-Za-z_][A-Za-z0-9_()]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// '*' is the only wildcard kept. '?' stays forbidden because it is an invalid file-name char.
    /// '%', '{' and '}' are refused so a token or variable can never appear after the anchor.
    /// </summary>
    private static readonly char[] ForbiddenSegmentChars =
        Path.GetInvalidFileNameChars().Where(static c => c != '*').Concat(['%', '{', '}']).ToArray();

    private readonly Dictionary<string, string> _env;
    private readonly string[] _steamLibraries;
    private readonly string[] _fixedDrives;

    public PathExpander(
        IReadOnlyDictionary<string, string> env,
        IReadOnlyList<string> steamLibraries,
        IReadOnlyList<string> fixedDrives)
        : this(env, steamLibraries, fixedDrives, Array.Empty<string>())
    {
    }

    private readonly List<string> _notes = new();

    private PathExpander(
        IReadOnlyDictionary<string, string> env,
        IReadOnlyList<string> steamLibraries,
        IReadOnlyList<string> fixedDrives,
        IReadOnlyList<string> notes)
    {
        // Names differing only in case collapse; the last one enumerated wins.
        _env = new(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in env) _env[name] = value;
        // Only drive-letter paths are kept; UNC and relative paths are dropped.
        _steamLibraries = steamLibraries.Where(IsRootedDrivePath).ToArray();
        _fixedDrives = fixedDrives.Where(IsRootedDrivePath).ToArray();
        _notes.AddRange(notes);
    }

    /// <summary>
    /// Facts that went into this detector (redirected variables...). Like the completeness
    /// warnings, these must reach the interface: one that visibly alters a standard target cannot
    /// be acceptable in silence.
    /// </summary>
    public IReadOnlyList<string> Notes
    {
        // A snapshot is taken under the lock because AddNote may run while another expansion
        // reads.
        get { lock (_notes) { return _notes.ToArray(); } }
    }

    private void AddNote(string note)
    {
        lock (_notes)
        {
            // The same root expanded by several patterns would otherwise repeat its note.
            if (!_notes.Contains(note)) _notes.Add(note);
        }
    }

    public string? GetVariable(string name) => _env.TryGetValue(name, out var value) ? value : null;

    /// <summary>Detector on the real machine, built once for a whole scan (ADR-006/008).</summary>
    public static PathExpander ForCurrentMachine(IReadOnlyList<string> steamLibraries)
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                // Non-string entries are ignored.
                if (entry.Key is string key && entry.Value is string value) env[key] = value;
            }
        }
        catch (Exception)
        {
        }

        return ForEnvironment(env, SafeFolderPath, steamLibraries, FixedDrives());
    }

    /// <summary>
    /// Deterministic core: no live read. %LOCALAPPDATA% is itself an ordinary variable (it can
    /// be redirected like every other one), so a Temp path outside
    /// <c>%LOCALAPPDATA%\Temp</c> must never simply be trusted.
    /// </summary>
    internal static PathExpander ForEnvironment(
        IReadOnlyDictionary<string, string> rawEnvironment,
        Func<Environment.SpecialFolder, string?> folderPath,
        IReadOnlyList<string> steamLibraries,
        IReadOnlyList<string> fixedDrives)
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, value) in rawEnvironment) env[name] = value;

        var notes = new List<string>();

        // Win32 well-known folders take precedence over the raw variables.
        var windir = folderPath(Environment.SpecialFolder.Windows);
        // A non-blank well-known folder overrides the raw variable. Rootedness is enforced later,
        // when the variable becomes a root.
        SetWhenRooted("LOCALAPPDATA", folderPath(Environment.SpecialFolder.LocalApplicationData));
        SetWhenRooted("APPDATA", folderPath(Environment.SpecialFolder.ApplicationData));
        SetWhenRooted("USERPROFILE", folderPath(Environment.SpecialFolder.UserProfile));
        SetWhenRooted("PROGRAMDATA", folderPath(Environment.SpecialFolder.CommonApplicationData));
        SetWhenRooted("WINDIR", windir);
        SetWhenRooted("SystemRoot", windir);
        SetWhenRooted("ProgramFiles", folderPath(Environment.SpecialFolder.ProgramFiles));
        SetWhenRooted("ProgramFiles(x86)", folderPath(Environment.SpecialFolder.ProgramFilesX86));

        // SYSTEMDRIVE is derived from WINDIR rather than trusted. C:\Windows gives C:\.
        var systemDrive = env.TryGetValue("WINDIR", out var windirValue) && IsRootedDrivePath(windirValue)
            ? Path.GetPathRoot(windirValue) : null;
        if (systemDrive is not null) env["SYSTEMDRIVE"] = systemDrive;
        else env.Remove("SYSTEMDRIVE"); // a hostile value must not be left standing

        env.TryGetValue("LOCALAPPDATA", out var localAppData);
        foreach (var name in new[] { "TEMP", "TMP" })
        {
            env.TryGetValue(name, out var current);
            var safe = SafeTempPath(current, localAppData);
            if (safe is null)
            {
                // No standard Temp at all: the token is dropped rather than expanded to an
                // unusual path, so temporary files are simply not proposed.
                env.Remove(name);
                if (!string.IsNullOrWhiteSpace(current))
                    notes.Add($"La variable {name} pointe vers un dossier inhabituel ({current}) et le dossier Temp standard est introuvable : les fichiers temporaires ne sont pas proposés au nettoyage.");
                continue;
            }

            // A value that was accepted as-is produces no note.
            if (!string.Equals(safe, current, StringComparison.OrdinalIgnoreCase))
            {
                env[name] = safe;
                if (!string.IsNullOrWhiteSpace(current))
                    notes.Add($"La variable {name} pointe vers un dossier inhabituel ({current}) : le dossier Temp standard est utilisé à la place.");
            }
        }

        return new PathExpander(env, steamLibraries, fixedDrives, notes);

        void SetWhenRooted(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) env[name] = value;
        }
    }

    /// <summary>
    /// Detector for the privileged scanner (S2): only the system-wide folders are known, no user
    /// profile and no game library. The installation drive still comes from the machine, never
    /// hard-coded.
    /// </summary>
    public static PathExpander ForElevatedMachine() =>
        ForElevatedEnvironment(SafeFolderPath, FixedDrives());

    /// <summary>Deterministic core, without any live read.</summary>
    internal static PathExpander ForElevatedEnvironment(
        Func<Environment.SpecialFolder, string?> folderPath,
        IReadOnlyList<string> fixedDrives)
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var windir = folderPath(Environment.SpecialFolder.Windows);
        SetWhenRooted("WINDIR", windir);
        SetWhenRooted("SystemRoot", windir);
        SetWhenRooted("PROGRAMDATA", folderPath(Environment.SpecialFolder.CommonApplicationData));
        SetWhenRooted("ProgramFiles", folderPath(Environment.SpecialFolder.ProgramFiles));
        SetWhenRooted("ProgramFiles(x86)", folderPath(Environment.SpecialFolder.ProgramFilesX86));

        // GetPathRoot cannot return null for a drive-rooted path.
        if (IsRootedDrivePath(windir)) env["SYSTEMDRIVE"] = Path.GetPathRoot(windir)!;

        // No user variables, TEMP or Steam libraries exist here, so user-profile patterns expand
        // to nothing.
        return new PathExpander(env, Array.Empty<string>(), fixedDrives);

        void SetWhenRooted(string name, string? value)
        {
            if (IsRootedDrivePath(value)) env[name] = value!;
        }
    }

    private static string? SafeFolderPath(Environment.SpecialFolder folder)
    {
        try { return Environment.GetFolderPath(folder); }
        catch (Exception) { return null; }
    }

    private static List<string> FixedDrives()
    {
        var drives = new List<string>();
        DriveInfo[] allDrives;
        try { allDrives = DriveInfo.GetDrives(); }
        catch (Exception) { return drives; }
        foreach (var drive in allDrives)
        {
            try
            {
                // IsReady and the probe can throw for one drive; the catch below drops only that
                // drive.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var root = drive.RootDirectory.FullName;
                // A letter that is a SUBST alias to a folder of another volume would expand the
                // same content twice through distinct roots (S4), so the alias is omitted.
                var target = DriveProbe.DosDeviceTarget(root[..2]);
                if (DriveProbe.IsSubstTarget(target)) continue;
                drives.Add(root);
            }
            catch (Exception)
            {
                // The hostile drive disappears; the others remain.
            }
        }
        return drives;
    }

    /// <summary>
    /// %TEMP% lives under %LOCALAPPDATA%, a variable like any other: a hostile or absurd value
    /// must not turn a cleaning rule into a recursive delete of the session (ADR-008). The
    /// standard folder, when the value cannot be trusted, is derived from %LOCALAPPDATA%.
    /// </summary>
    public static string? SafeTempPath(string? tempPath, string? localAppData)
    {
        if (IsRootedDrivePath(tempPath))
        {
            // A drive root such as C:\ is not trimmed and has an empty file name, so it never
            // passes as a Temp folder. D:\Work\Tmp\ passes and is returned with its trailing
            // separator.
            var segment = Path.GetFileName(Path.TrimEndingDirectorySeparator(tempPath!))!;
            if (segment.Equals("Temp", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("Tmp", StringComparison.OrdinalIgnoreCase))
            {
                return tempPath;
            }
        }

        if (!IsRootedDrivePath(localAppData)) return null;
        // The derived folder is not checked for existence. C:\Data\Local gives C:\Data\Local\Temp.
        return Path.Combine(localAppData!, "Temp");
    }

    /// <param name="pattern">e.g. <c>%LOCALAPPDATA%\Squirrel\*</c></param>
    public ExpandResult Expand(string pattern) => ExpandCore(pattern, allowShallowFile: false);

    /// <summary>Existing paths matching the pattern, deduplicated.</summary>
    public IReadOnlyList<string> ExpandPaths(string pattern) => Expand(pattern).Paths;

    /// <summary>
    /// Expands a whole rule: the paths and access-denied entries of every declared pattern,
    /// merged and deduplicated. Files directly under a root are only admitted for info-only rules.
    /// </summary>
    public ExpandResult ExpandRule(CacheRule rule)
    {
        var details = ExpandRuleDetailed(rule);
        // The per-pattern results are merged, then deduplicated and sorted again across patterns.
        return new ExpandResult(
            Distinct(details.SelectMany(static d => d.Result.Paths)),
            Distinct(details.SelectMany(static d => d.Result.AccessDenied)));
    }

    /// <summary>
    /// Same expansion, broken down per declared pattern: the use-case agent needs the root that
    /// each proposed path came from (ADR-002), which a merged <see cref="ExpandResult"/> no
    /// longer knows.
    /// </summary>
    public IReadOnlyList<PatternExpansion> ExpandRuleDetailed(CacheRule rule) =>
        rule.Paths.Select(p => new PatternExpansion(p, ExpandCore(p, rule.Mode == RuleMode.InfoOnly))).ToList();

    /// <summary>
    /// The literal directory that bounds <i>how much can be read</i> for each declared pattern:
    /// the longest prefix free of wildcards. It mirrors the walker's first step (the anchor of
    /// <see cref="TrySplitAnchor"/> followed by the leading segments without a wildcard), which
    /// is what makes it the right key for allowances.
    /// </summary>
    public IReadOnlyList<PatternPrefix> LiteralPrefixes(CacheRule rule)
    {
        var prefixes = new List<PatternPrefix>();
        foreach (var raw in rule.Paths)
        {
            // Invalid patterns are skipped silently, as in ExpandCore.
            if (!TryValidatePattern(raw, out _) || !TrySplitAnchor(raw, out var kind, out var anchor, out var rest)) continue;

            // For rest \Squirrel\*\packages, the literal part is Squirrel and the tail is
            // *\packages. An empty tail means the prefix itself is a target (Macro).
            var segments = rest.Split('\\', StringSplitOptions.RemoveEmptyEntries);
            var literal = segments.TakeWhile(static s => !s.Contains('*')).ToArray();
            var tail = string.Join('\\', segments[literal.Length..]);

            foreach (var root in Roots(kind, anchor))
            {
                string anchored;
                try
                {
                    var resolved = RealPath.Resolve(root);
                    if (!resolved.Ok)
                    {
                        // A link failure -> nothing to clean, so nothing to bound. Any other
                        // failure -> fall back to the textual form.
                        if (resolved.LinkFailure) continue;
                        anchored = root;
                    }
                    else
                    {
                        // A root behind a link that lands on a drive root yields nothing at the
                        // scan, so it is left out here too.
                        if (resolved.Links.Count > 0 && Depth(resolved.Real) == 0) continue;
                        anchored = resolved.Real;
                    }
                }
                catch (Exception)
                {
                    anchored = root; // the scan itself will report whatever the OS did
                }

                var full = ToLongPath(literal.Length == 0 ? anchored : Path.Join(anchored, string.Join('\\', literal)));
                var fullTrimmed = Path.TrimEndingDirectorySeparator(full);
                // Trailing separator trimmed, unless that would leave a bare drive letter.
                prefixes.Add(new PatternPrefix(fullTrimmed.Length > 2 ? fullTrimmed : full, tail.Length == 0) { Remainder = tail });
            }
        }
        return prefixes;
    }

    private IEnumerable<string> Roots(AnchorKind kind, string anchor)
    {
        switch (kind)
        {
            case AnchorKind.Variable:
                // A variable that is missing or not drive-rooted yields no root at all, never a
                // default.
                return _env.TryGetValue(anchor, out var value) && IsRootedDrivePath(value) ? [value] : [];
            case AnchorKind.SteamLibraries:
                return _steamLibraries;
            case AnchorKind.Drives:
                return _fixedDrives;
            default:
                return [anchor];
        }
    }

    /// <summary>Static validation at rule load time: a rule must never fall back to a default path.</summary>
    public static bool TryValidatePattern(string pattern, out string reason)
    {
        if (string.IsNullOrWhiteSpace(pattern)) { reason = "motif vide"; return false; }

        if (!TrySplitAnchor(pattern, out var kind, out var anchor, out var rest))
        {
            reason = $"« {pattern} » doit commencer par %VARIABLE%, {SteamLibrariesToken}, {DrivesToken} ou un chemin absolu comme C:\\";
            return false;
        }

        if (rest.Contains('/')) { reason = $"« {pattern} » : utilise « \\ » comme séparateur"; return false; }

        var segments = rest.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            // "." and ".." would climb out of the root. Win32 strips trailing dots and spaces, so
            // "Cache." would silently name "Cache".
            if (segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' '))
            {
                reason = $"« {pattern} » : segment « {segment} » interdit"; return false;
            }

            // A single '*' inside a segment is fine; "Cache*" matches one level only.
            if (segment.Contains("**")) { reason = $"« {pattern} » : « ** » n'est pas pris en charge"; return false; }

            if (segment.IndexOfAny(ForbiddenSegmentChars) >= 0)
            { reason = $"« {pattern} » : caractère interdit dans « {segment} » (« ? » n'est pas un joker)"; return false; }
        }

        reason = "";
        return true;
    }

    /// <summary>
    /// Expands 8.3 short names (<c>RUNNER~1</c>...) to their long form, so that expanded paths
    /// compare with the long paths the OS reports. On failure the path is returned unchanged.
    /// </summary>
    public static string ToLongPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return path;

        // GetLongPathName returns the length without the terminator when the buffer was big
        // enough, or the size it needs (terminator included) when it was not. So a value below the
        // buffer length is a finished result, and any other value is the size to retry with. Zero
        // means failure, for example a path that does not exist, and the input is then returned
        // unchanged.
        var buffer = new char[Math.Max(path.Length + 1, 260)];
        for (var attempt = 0; attempt < 3; attempt++)
        {
            uint needed;
            unsafe
            {
                fixed (char* p = buffer) needed = NativeMethods.GetLongPathName(path, p, (uint)buffer.Length);
            }
            if (needed == 0) return path;
            if (needed < buffer.Length) return new string(buffer, 0, (int)needed);
            buffer = new char[needed];
        }
        return path;
    }

    private enum AnchorKind { Variable, SteamLibraries, Drives, Absolute }

    /// <remarks>
    /// Generic brackets are reserved for the token family: a pattern carrying a stray « { » or
    /// « } » is refused at load time rather than matched literally.
    /// </remarks>
    private static bool TrySplitAnchor(string pattern, out AnchorKind kind, out string anchor, out string rest)
    {
        kind = AnchorKind.Absolute;
        anchor = "";
        rest = "";

        if (pattern.StartsWith('%'))
        {
            var end = pattern.IndexOf('%', 1);
            // Both -1 (no closing '%') and 1 (an empty name, "%%") are rejected.
            if (end < 2) return false;
            anchor = pattern[1..end];
            rest = pattern[(end + 1)..];
            kind = AnchorKind.Variable;
            // The variable must be followed by a separator or nothing, so %TEMP%foo is refused.
            return VariableName.IsMatch(anchor) && (rest.Length == 0 || rest[0] == '\\');
        }

        // Tokens are matched case-sensitively.
        if (pattern.StartsWith(SteamLibrariesToken, StringComparison.Ordinal))
        {
            kind = AnchorKind.SteamLibraries;
            rest = pattern[SteamLibrariesToken.Length..];
            return true;
        }

        if (pattern.StartsWith(DrivesToken, StringComparison.Ordinal))
        {
            kind = AnchorKind.Drives;
            rest = pattern[DrivesToken.Length..];
            return true;
        }

        // Absolute patterns need a backslash after the colon. C:/ is refused here even though
        // IsRootedDrivePath accepts '/'.
        if (pattern.Length >= 3 && char.IsAsciiLetter(pattern[0]) && pattern[1] == ':' && pattern[2] == '\\')
        {
            anchor = pattern[..3];
            rest = pattern[3..];
            return true;
        }

        return false;
    }

    private ExpandResult ExpandCore(string pattern, bool allowShallowFile)
    {
        // Invalid patterns expand to nothing here; the reason is only reported by load-time
        // validation.
        if (!TryValidatePattern(pattern, out _) || !TrySplitAnchor(pattern, out var kind, out var anchor, out var rest))
            return ExpandResult.Empty;

        var roots = Roots(kind, anchor);
        var segments = rest.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var found = new List<(string Path, bool IsDirectory)>();
        var denied = new List<string>();

        foreach (var root in roots)
        {
            var current = ResolveRoot(root, segments, denied);
            if (current is null) continue;

            if (segments.Length == 0) // {Drives} / {SteamLibraries} alone: those exact roots are the targets
            {
                Probe(current, isLast: true, rest: Array.Empty<string>(), found, denied);
                continue;
            }

            Walk(current, segments, 0, found, denied);
        }

        // Depth counts the textual relative path: symbolic links were never entered (D5).
        var paths = new List<string>();
        foreach (var (candidate, isDirectory) in found)
        {
            var output = ToLongPath(candidate);
            var relativeDepth = Depth(output);
            // Only results at least two levels below a drive root are kept. For example,
            // C:\Users\x has depth 2 and is kept, while C:\Windows has depth 1 and is dropped. A
            // file such as C:\x.log (depth 1) passes only for info-only rules. A bare drive root
            // (depth 0) never passes.
            if (relativeDepth >= 2 || (allowShallowFile && relativeDepth == 1 && !isDirectory)) paths.Add(output);
        }

        return new ExpandResult(Distinct(paths), Distinct(denied));
    }

    /// <summary>
    /// Scan roots under a symbolic link: a link -> its target is what actually gets cleaned,
    /// and a note says so. The walk itself stays closed: it never changes level through a link -
    /// a reparse point met mid-tree is skipped (D5). A link failure or a link that leads to a
    /// drive root returns <c>null</c> with a note; an unreadable root is reported as denied (S3).
    /// </summary>
    private string? ResolveRoot(string raw, string[] segments, List<string> denied)
    {
        var resolved = RealPath.Resolve(raw);
        if (!resolved.Ok)
        {
            if (resolved.LinkFailure) AddNote($"{Capitalize(resolved.Failure!)} : il est ignoré.");
            else if (resolved.AccessDenied) denied.Add(segments.Length == 0 ? raw : Path.Join(raw, string.Join('\\', segments)));
            return null;
        }

        if (resolved.Links.Count == 0) return resolved.Real;

        // Depth 0 means the link lands on a drive root.
        if (Depth(resolved.Real) == 0)
        {
            AddNote($"Le dossier {raw} mène à la racine de disque {resolved.Real} : il est ignoré.");
            return null;
        }

        foreach (var link in resolved.Links)
            AddNote($"Le dossier {link.Link} est un lien vers {link.Target} : l'emplacement réel {link.Target} est utilisé.");
        return resolved.Real;
    }

    private static string Capitalize(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private static void Walk(
        string current,
        string[] segments,
        int index,
        List<(string Path, bool IsDirectory)> found,
        List<string> denied)
    {
        var segment = segments[index];
        var last = index == segments.Length - 1;

        // A literal segment is probed directly instead of enumerated. The walk descends only into
        // real directories, never into reparse points.
        if (!segment.Contains('*'))
        {
            var candidate = Path.Join(current, segment);
            var attributes = Probe(candidate, last, segments[(index + 1)..], found, denied);
            if (!last && attributes is { } a && a.HasFlag(FileAttributes.Directory) && !a.HasFlag(FileAttributes.ReparsePoint))
                Walk(candidate, segments, index + 1, found, denied);
            return;
        }

        var regex = WildcardRegex(segment);

        // The enumeration is lazy, so it is materialized inside the try; FileSystemEntry carries
        // the attributes the filter already paid for.
        List<(string Path, FileAttributes Attributes)> matches;
        try
        {
            // The name filter runs before the transform, so only matching entries build a full
            // path. "Cache*" becomes ^Cache.*$, compared case-insensitively.
            matches = new FileSystemEnumerable<(string Path, FileAttributes Attributes)>(
                    current, static (ref FileSystemEntry e) => (e.ToFullPath(), e.Attributes), WildcardOptions)
                { ShouldIncludePredicate = (ref FileSystemEntry e) => regex.IsMatch(e.FileName) }
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An absent level means "nothing at this level"; only an unreadable level is reported.
            if (ex is not DirectoryNotFoundException)
                denied.Add(Path.Join(current, string.Join('\\', segments[index..])));
            return;
        }

        foreach (var (candidate, attributes) in matches)
        {
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) continue; // never follow a symbolic link (D5)
            var isDirectory = attributes.HasFlag(FileAttributes.Directory);

            if (last) found.Add((candidate, isDirectory));
            else if (isDirectory) Walk(candidate, segments, index + 1, found, denied);
        }
    }

    private static FileAttributes? Probe(string candidate, bool isLast, string[] rest, List<(string Path, bool IsDirectory)> found, List<string> denied)
    {
        FileAttributes attributes;
        // This also works for directories, and reads the entry itself without following a link.
        try { attributes = File.GetAttributes(candidate); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException or NotSupportedException)
        {
            // Malformed names (ArgumentException, NotSupportedException) are reported as
            // unreadable rather than thrown.
            denied.Add(rest.Length == 0 ? candidate : Path.Join(candidate, string.Join('\\', rest)));
            return null;
        }

        // A reparse point is neither reported nor walked into.
        if (attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
        if (isLast) found.Add((candidate, attributes.HasFlag(FileAttributes.Directory)));
        return attributes;
    }

    private static Regex WildcardRegex(string segment) =>
        new("^" + Regex.Escape(segment).Replace(@"\*", ".*") + "$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static bool IsRootedDrivePath(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length >= 3 && char.IsAsciiLetter(value[0])
        && value[1] == ':' && (value[2] == '\\' || value[2] == '/');

    private static int Depth(string fullPath)
    {
        // Counted with the same convention as the textual rule (D5).
        var root = Path.GetPathRoot(fullPath);
        // Only "X:\" roots count; anything else has depth 0. C:\Users\x\AppData has depth 3.
        if (string.IsNullOrEmpty(root) || root.Length != 3) return 0;
        return fullPath[root.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// Trimming comes first so that C:\a\ and C:\a merge. Sorting gives preview and execution the
    /// same order.
    /// </summary>
    private static string[] Distinct(IEnumerable<string> items) =>
        items.Select(static p => Path.TrimEndingDirectorySeparator(p))
             .Distinct(StringComparer.OrdinalIgnoreCase)
             .Order(StringComparer.OrdinalIgnoreCase)
             .ToArray();
}

/// <summary>Result of expanding a whole rule (ADR-002): both collections are always present.</summary>
public sealed record ExpandResult(IReadOnlyList<string> Paths, IReadOnlyList<string> AccessDenied)
{
    public static readonly ExpandResult Empty = new([], []);
}

/// <summary>One declared pattern and its own expansion (ADR-002).</summary>
public sealed record PatternExpansion(string Pattern, ExpandResult Result);

/// <summary>
/// A literal directory bounding what a pattern can read (ADR-018), with the levels the pattern
/// keeps to itself beyond it (<c>Remainder</c>).
/// </summary>
public readonly record struct PatternPrefix(string Path, bool Macro)
{
    /// <summary>
    /// This is empty when the prefix itself is the target.
    /// </summary>
    public string Remainder { get; init; }
}
