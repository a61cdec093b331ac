using System.Text.RegularExpressions;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Files;

/// <summary>
/// Archive set as it resolved at this instant: the archive plus every part found under that name
/// pattern, each with its own probe. <see cref="Refusal"/> set = unsafe now; the whole set is refused.
/// </summary>
public sealed record ArchiveSet(string ArchivePath, IReadOnlyList<ArchivePart> Parts, long TotalSize, string? Refusal);

/// <summary>
/// Final re-resolution before deleting a proposed archive / part set (all-or-nothing). Runs once
/// per set right before the loop (not per part): builds a "proposed" index from the analysis
/// findings, then for each set reconstructs the parts set from the name pattern, re-probes the
/// archive and EVERY part (size + mtime in UTC), applies the size rule — extraite: combined size
/// of the files below the sibling folder must reach 50% of the archive set's total (cap 200 000
/// entries / 3 s, reaching it refuses deletion); paire-img: the unpacked image exists and is at
/// least as large as the set — and refuses the whole set (<see cref="ArchiveSet.Refusal"/>) on a
/// gone or shrunk sibling, a gone part, an unmeasurable folder, an excluded scope, a folder routed
/// through a link, or a changed part.
/// </summary>
public sealed class ArchiveDeletionCheck
{
    public const string NotFromAnalysis = "N'est pas une archive proposée par l'analyse en cours : laissée de côté.";
    public const string OutOfScope = "N'est plus dans un dossier où Lanvaria propose des archives : laissée en place.";
    public const string FolderLinked = "Le dossier de l'archive passe par un lien ou une jonction : laissée en place.";
    public const string SiblingGone = "Le dossier extrait n'existe plus (ou est devenu un lien) : l'archive est laissée en place.";
    public const string SiblingShrunk = "Le dossier extrait pèse maintenant moins de la moitié de l'archive : laissée en place.";
    public const string CannotVerify = "Vérification impossible : le dossier extrait est trop grand pour être remesuré à temps. Archive laissée en place.";
    public const string Changed = "Taille ou date d'une partie changée depuis l'analyse : le jeu entier est laissé en place.";
    public const string PartMissing = "Une partie vue par l'analyse a disparu : le jeu entier est laissé en place.";
    public const string SetChanged = "L'archive a changé depuis la simulation (partie apparue, disparue ou modifiée) : le jeu entier est laissé en place.";
    public const string ImageGone = "L'image non compressée n'existe plus ou est plus petite que la version compressée : laissée en place.";
    public const string UnknownKind = "Type de correspondance inconnu : laissée en place.";
    public const string NoRecycleBin = "Ce disque n'a pas de corbeille (amovible ou réseau) : laissée de côté, supprime-la toi-même si tu le souhaites.";
    public const string SetBroken = "Une autre partie de ce jeu n'a pas pu partir : le reste du jeu est laissé en place (tout ou rien).";
    public const string PairMismatch = "Ne correspond plus à une archive et son dossier (ou son image) : laissée en place.";
    public const string NotAPart = "Ce fichier ne fait pas partie du jeu simulé : laissé en place.";

    private const int MinPercent = 50;

    // Numbered first parts that open a multi-part set.
    private static readonly Regex PartRarFirst = new(@"^(?<b>.+)\.part0*1\.rar$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex NumberedFirst = new(@"^(?<b>.+\.(?:7z|zip))\.0*1$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly Dictionary<string, ArchiveFinding> _findings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Func<string, FileEntry?> _scanned;
    private readonly ArchiveScope _scope;
    private readonly Func<string, bool> _isFixed;
    private readonly Func<string, FileAttributes, FileAttributes>? _filter;
    private readonly int _walkCap;
    private readonly TimeSpan _walkTime;

    public ArchiveDeletionCheck(
        IEnumerable<ArchiveFinding> findings,
        Func<string, FileEntry?>? scanned,
        ArchiveScope scope,
        Func<string, bool>? isFixedDrive = null,
        Func<string, FileAttributes, FileAttributes>? attributeFilter = null,
        int walkEntryCap = 200_000,
        TimeSpan? walkTimeCap = null)
    {
        foreach (var f in findings ?? [])
        {
            if (f is null) continue;
            var p = Clean(f.ArchivePath);
            // With duplicate paths, the first finding is kept.
            if (p is not null) _findings.TryAdd(p, f);
        }
        _scanned = scanned ?? (_ => null);
        _scope = scope ?? ArchiveScope.ForCurrentUser(null);
        _isFixed = isFixedDrive ?? FileProbe.IsFixedDrive;
        _filter = attributeFilter;
        // The entry cap is at least 1, so a zero or negative cap still allows one entry before
        // refusing.
        _walkCap = Math.Max(1, walkEntryCap);
        _walkTime = walkTimeCap ?? TimeSpan.FromSeconds(3);
    }

    /// <summary>Optional replacement for the scope's exclusion test. Internal, init-only.</summary>
    internal Func<string, bool>? ExcludedOverride { get; init; }

    /// <summary>Archive path on the proposed index.</summary>
    public bool IsProposed(string? archivePath)
    {
        var p = Clean(archivePath);
        return p is not null && _findings.ContainsKey(p);
    }

    /// <summary>Resolve the set now, just before the loop. Never throws into the caller: any
    /// refusal comes back as <see cref="ArchiveSet.Refusal"/>.</summary>
    public ArchiveSet Resolve(string? archivePath)
    {
        var archive = Clean(archivePath);
        if (archive is null || !_findings.TryGetValue(archive, out var finding))
            return new ArchiveSet(archivePath ?? "", [], 0, NotFromAnalysis);
        try { return ResolveCore(archive, finding); }
        catch (Exception) { return new ArchiveSet(archive, [], 0, "Fichier en cours d'utilisation ou illisible : laissé en place."); }
    }

    private ArchiveSet ResolveCore(string archive, ArchiveFinding finding)
    {
        var folder = Path.GetDirectoryName(archive);
        ArchiveSet Fail(string why, IReadOnlyList<ArchivePart>? parts = null) =>
            new(archive, parts ?? [], Cleaning.Saturating.Sum((parts ?? []).Select(x => x.Size)), why);

        if (folder is null) return Fail(OutOfScope);
        bool excluded;
        // If the exclusion test throws, the folder counts as excluded.
        try { excluded = ExcludedOverride?.Invoke(folder) ?? _scope.IsExcluded(folder); }
        catch (Exception) { excluded = true; }
        if (excluded) return Fail(OutOfScope);
        // Any link segment in the folder path = the zone is not proposed at all.
        if (!RealPath.TryResolve(folder, out var real) || !string.Equals(real, folder, StringComparison.OrdinalIgnoreCase))
            return Fail(FolderLinked);
        var pairRefusal = PairRefusal(archive, folder, finding);
        if (pairRefusal is not null) return Fail(pairRefusal);

        // Part set from the name pattern, re-read now. The analysis's own
        // parts must all still be present (a vanished one = set changed).
        var set = PartNames(folder, Path.GetFileName(archive)).Select(n => Path.Combine(folder, n)).ToList();
        // The archive itself must match its own pattern, or the set is refused.
        if (!set.Contains(archive, StringComparer.OrdinalIgnoreCase)) return Fail(PartMissing);
        foreach (var proposed in finding.Parts ?? [])
        {
            var pp = Clean(proposed);
            if (pp is not null && !set.Contains(pp, StringComparer.OrdinalIgnoreCase)) return Fail(PartMissing);
        }
        // Sizes that cannot be read here are recorded as 0, so a refusal still lists every part
        // that was found.
        var remaining = set.Select(x => new ArchivePart(x, SafeLength(x), 0)).ToList();
        // Re-probe EVERY part now: gone / held open = the whole set keeps (never half a game).
        var confirmed = new List<ArchivePart>();
        foreach (var p in set)
        {
            // One part on a drive that is not fixed refuses the whole set, even when the other
            // parts are on a fixed drive.
            if (!SafeFixed(p)) return Fail(NoRecycleBin, remaining);
            if (FileProbe.ProbeForDelete(p, out var why, _filter) is not { } probe)
                return Fail($"{Path.GetFileName(p)} : {why ?? "Fichier en cours d'utilisation ou illisible : laissé en place."} Le jeu entier est laissé en place.", remaining);
            // Only parts the scan recorded are compared against the scan. A part it never saw is
            // checked only by the probe.
            if (_scanned(p) is { } e && (e.LogicalSize != probe.Size || !SameTime(e.LastWriteUtc, probe.LastWrite)))
                return Fail(Changed, remaining);
            confirmed.Add(new ArchivePart(p, probe.Size, probe.LastWrite));
        }
        var total = Cleaning.Saturating.Sum(confirmed.Select(x => x.Size));

        switch (finding.Kind)
        {
            case "extraite":
            {
                // Type 1: the sibling folder is measured now: combined size of the files below
                // the folder must reach 50% of the archive set's total.
                var related = Clean(finding.RelatedPath);
                FileAttributes? attrs;
                // A sibling that is a link or junction counts as gone, not as a folder to measure.
                if (related is not null
                    && (attrs = FileProbe.Attributes(related, _filter)) is { } a
                    && (a & FileAttributes.Directory) != 0 && (a & FileAttributes.ReparsePoint) == 0)
                {
                    var refusal = Measure(related, total);
                    if (refusal is not null) return Fail(refusal, confirmed);
                }
                else return Fail(SiblingGone, confirmed);
                break;
            }

            case "paire-img":
            {
                // Type 3: uncompressed image must still exist and be at least as large as the set.
                var related = Clean(finding.RelatedPath);
                // The image must be a regular file, and a link or a directory counts as gone.
                if (related is null || FileProbe.Attributes(related, _filter) is not { } ia || FileProbe.NotRegular(ia) is not null)
                    return Fail(ImageGone, confirmed);
                long imageSize;
                try { imageSize = new FileInfo(related).Length; }
                catch (Exception) { return Fail(ImageGone, confirmed); }
                // An image exactly as large as the set passes.
                if (imageSize < total) return Fail(ImageGone, confirmed);
                break;
            }

            default:
                return Fail(UnknownKind, confirmed);
        }
        return new ArchiveSet(archive, confirmed, total, Refusal: null);
    }

    internal static string? PairRefusal(string archive, string folder, ArchiveFinding finding)
    {
        var archiveName = Path.GetFileName(archive);
        var related = Clean(finding.RelatedPath);
        if (related is null) return PairMismatch;
        // The sibling must sit directly in the archive's own folder.
        if (!string.Equals(Path.GetDirectoryName(related), folder, StringComparison.OrdinalIgnoreCase)) return PairMismatch;
        // The sibling may not be the folder itself, the archive, or a folder that contains the
        // archive.
        if (string.Equals(related, folder, StringComparison.OrdinalIgnoreCase)
            || string.Equals(related, archive, StringComparison.OrdinalIgnoreCase)
            || archive.StartsWith(related + "\\", StringComparison.OrdinalIgnoreCase))
            return PairMismatch;
        var name = Path.GetFileName(related);
        switch (finding.Kind)
        {
            case "extraite":
            {
                var baseName = ArchiveAnalyzer.ExtractedBaseName(archiveName);
                if (baseName is null || !ArchiveAnalyzer.SiblingNames(baseName).Contains(name, StringComparer.OrdinalIgnoreCase))
                    return PairMismatch;
                break;
            }
            case "paire-img":
                if (ArchiveAnalyzer.ImageNameFor(archiveName) is not { } imageName
                    || !string.Equals(imageName, name, StringComparison.OrdinalIgnoreCase))
                    return PairMismatch;
                break;
            default:
                return UnknownKind;
        }
        return null;
    }

    /// <summary>Sibling size rule: walk the folder, stop the moment the RATIO against
    /// the archive set's total is reached (percent >= 50, ceiling rule).</summary>
    private string? Measure(string folder, long archiveTotal)
    {
        // A set whose parts total zero bytes passes without walking the folder.
        if (archiveTotal <= 0) return null;
        // Ceiling of half the set's total, so an odd byte count never rounds the bar down.
        // Example: a 7-byte set gives 350 / 100 = 3 with remainder 50, so need = 4.
        var need = archiveTotal * MinPercent / 100 + (archiveTotal * MinPercent % 100 != 0 ? 1 : 0);
        // Linked subfolders are skipped, so content behind a link never counts toward the bar.
        // Unreadable subfolders are skipped silently and only lower the sum.
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint, ReturnSpecialDirectories = false };
        long sum = 0; int entries = 0; var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            foreach (var e in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", opt))
            {
                // Directories count toward the entry cap too. Hitting the cap or the time limit
                // before the bar is met refuses deletion rather than passing it.
                if (++entries > _walkCap || clock.Elapsed > _walkTime) return CannotVerify;
                if (e is FileInfo f)
                {
                    sum = Cleaning.Saturating.Add(sum, f.Length);
                    // Stop as soon as the bar is reached, so a large folder that is clearly big
                    // enough is never walked to the end.
                    if (sum >= need) return null;
                }
            }
        }
        catch (Exception) { return CannotVerify; }
        return sum < need ? SiblingShrunk : null;
    }

    /// <summary>Per-part recheck at the point of deletion, scoped to one member of the simulated
    /// set: the part must still be in the preserved set, and the live file's size + mtime must
    /// match the set resolved at confirm. Null = safe.</summary>
    public string? RecheckPart(ArchiveSet? simulated, string? partPath)
    {
        var p = Clean(partPath);
        // Parts are matched by path, ignoring case, only within the simulated set.
        var part = p is null ? null : simulated?.Parts.FirstOrDefault(x => string.Equals(x.Path, p, StringComparison.OrdinalIgnoreCase));
        if (part is null) return NotAPart;
        if (FileProbe.ProbeForDelete(p!, out var why, _filter) is not { } probe)
            return why ?? "Fichier en cours d'utilisation ou illisible : laissé en place.";
        // Exact equality with the confirmed snapshot is required. Any difference in size or time
        // refuses the part.
        if (probe.Size == part.Size && probe.LastWrite == part.LastWrite) return null;
        return SetChanged;
    }

    /// <summary>Final gate before the actual Recycle Bin move: every part's size + mtime
    /// compared to the archive set simulated to Confirm. Null = safe.</summary>
    public string? Recheck(ArchiveSet? simulated)
    {
        if (simulated is null) return NotFromAnalysis;
        // A set refused at confirm stays refused, and it is not resolved again.
        if (simulated.Refusal is not null) return simulated.Refusal;
        // Resolve runs again in full, so scope, link, pairing, sibling and image rules are checked
        // again, not just the part sizes.
        var now = Resolve(simulated.ArchivePath);
        if (now.Refusal is not null) return now.Refusal;
        // Parts are paired by position, which relies on PartNames returning a sorted list.
        if (now.Parts.Count != simulated.Parts.Count) return SetChanged;
        for (var i = 0; i < now.Parts.Count; i++)
        {
            var a = now.Parts[i];
            var b = simulated.Parts[i];
            if (!string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase)
                || a.Size != b.Size || a.LastWrite != b.LastWrite)
                return SetChanged;
        }
        return null;
    }

    /// <summary>Parts of the set by name pattern: one archive alone, .partNN.rar, .7z.NNN,
    /// .zip.NNN, .rar + .rNN, .zip + .zNN.</summary>
    internal static List<string> PartNames(string folder, string first)
    {
        Regex? re;
        Match m;
        // For "movie.part01.rar" the base is "movie", and every "movie.partN.rar" is taken.
        if ((m = PartRarFirst.Match(first)).Success)
            re = new("^" + Regex.Escape(m.Groups["b"].Value) + @"\.part[0-9]+\.rar$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        else if ((m = NumberedFirst.Match(first)).Success)
            re = new("^" + Regex.Escape(m.Groups["b"].Value) + @"\.[0-9]{3}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        else if (first.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
            re = new("^" + Regex.Escape(first[..^4]) + @"(?:\.rar|\.r[0-9]{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        else if (first.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            re = new("^" + Regex.Escape(first[..^4]) + @"(?:\.zip|\.z[0-9]{2})$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        else
            re = new("^" + Regex.Escape(first) + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        var results = new List<string>();
        // Directories whose names match are listed too. Hidden and system entries are included,
        // because AttributesToSkip is None. An access error throws here and becomes a refusal in
        // Resolve.
        foreach (var e in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = FileAttributes.None }))
            if (re.IsMatch(e.Name)) results.Add(e.Name);
        // The sorted order is what Recheck compares index by index, so two resolutions of an
        // unchanged folder give the same list.
        results.Sort(StringComparer.OrdinalIgnoreCase);
        return results;
    }

    private static long SafeLength(string path)
    {
        try { return new FileInfo(path).Length; } catch (Exception) { return 0; }
    }

    private bool SafeFixed(string path)
    {
        try { return _isFixed(path); } catch (Exception) { return false; }
    }

    private static bool SameTime(DateTime scanned, long fileTime)
    {
        try
        {
            // A scanned time with an unspecified kind is taken as local time here. If the
            // conversion fails, the part counts as changed.
            var utc = scanned.ToUniversalTime();
            return utc.ToFileTimeUtc() == fileTime;
        }
        catch (Exception) { return false; }
    }

    private static string? Clean(string? path)
    {
        // Relative paths and paths starting with two backslashes give null, and every caller
        // treats null as a refusal. The trailing separator is trimmed so index keys match.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception) { return null; }
    }
}
