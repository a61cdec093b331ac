using System.Buffers;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

namespace Lanvaria.Core.Files;

/// <summary>
/// Résultat d'une simulation : un verdict (ou un refus) explicite par chemin
/// sélectionné — jamais d'autorisation muette — plus les chemins dont la
/// comparaison a montré qu'ils diffèrent de l'exemplaire conservé.
/// </summary>
public sealed class DuplicateVerdict
{
    private readonly Dictionary<string, Entry> _entries;

    internal DuplicateVerdict(
        IReadOnlyCollection<string> selected,
        Dictionary<string, Entry> entries,
        HashSet<string> notIdentical)
    {
        Selected = selected;
        _entries = entries;
        NotIdentical = notIdentical;
    }

    public IReadOnlyCollection<string> Selected { get; }

    /// <summary>
    /// The path is normalized the same way as the entry keys, so any spelling of the same path
    /// finds its entry.
    /// </summary>
    internal Entry? Get(string path) =>
        _entries.TryGetValue(Key(path), out var found) ? found : null;

    /// <summary>Refus spécifique de l'action, null si le verdict autorise la suppression.</summary>
    public string? Refusal(string path) =>
        Get(path) is { } entry
            ? entry.Refusal
            : "N'est pas un fichier proposé par la recherche de doublons en cours : laissé de côté.";

    /// <summary>Chemin de l'exemplaire conservé pour le groupe de ce chemin.</summary>
    public string? KeptCopy(string path) => Get(path)?.Kept;

    /// <summary>Avertissement qui convient (exemplaires conservés sur disque amovible ou réseau).</summary>
    public string? Warning(string path) => Get(path)?.Warning;

    /// <summary>
    /// Chemins trouvés différents de l'exemplaire conservé du même groupe
    /// (taille ou comparaison octet par octet).
    /// </summary>
    public IReadOnlySet<string> NotIdentical { get; }

    internal static string Key(string path) =>
        DuplicateDeletionCheck.Normalize(path);

    /// <summary>
    /// A null Refusal means the path may be deleted. Kept, KeptInfo and Info are filled only for
    /// paths that reached the comparison.
    /// </summary>
    internal sealed record Entry(
        string? Refusal,
        string? Kept,
        FileProbe.Info? KeptInfo,
        FileProbe.Info? Info,
        string? Warning);
}

/// <summary>
/// Contrôle de la suppression des doublons : simulation à l'aperçu, puis
/// vérification juste avant chaque suppression. Un chemin n'est supprimable que
/// s'il a été proposé par la recherche, que son groupe garde un autre exemplaire
/// non sélectionné, de taille et date inchangées, octet à octet identique, et que
/// son disque a une corbeille. Au moins un exemplaire est gardé en toute
/// circonstance. Tout refus de suppression est motivé.
/// </summary>
public sealed class DuplicateDeletionCheck
{
    public const string NotFromSearch = "N'est pas un fichier proposé par la recherche de doublons en cours : laissé de côté.";
    public const string AllSelected = "Tous les exemplaires de ce groupe sont cochés : Lanvaria en garde toujours au moins un. Rien de ce groupe n'est supprimé.";
    public const string NoKeptCopy = "Aucun autre exemplaire de ce groupe n'existe encore à l'identique (taille et date de la recherche) : laissé en place.";
    public const string Changed = "Taille ou date de modification changée depuis la recherche : laissé en place.";
    public const string NotIdentical = "N'est plus identique à l'exemplaire conservé (comparaison octet par octet) : laissé en place.";
    public const string SameFile = "Même fichier physique que l'exemplaire conservé (lien physique) : le supprimer ne libérerait rien, laissé en place.";
    public const string NoIdentity = "Identité du fichier illisible : impossible de vérifier qu'il diffère de l'exemplaire conservé, laissé en place.";
    public const string NoRecycleBin = "Ce disque n'a pas de corbeille (amovible ou réseau) : laissé de côté, supprime-le toi-même si tu le souhaites.";
    public const string KeptChanged = "L'exemplaire conservé a changé ou disparu depuis la simulation : laissé en place.";
    public const string ReadFailed = "Lecture impossible pendant la comparaison : laissé en place.";
    public const string RemovableKeptWarning =
        "Les exemplaires conservés sont sur un disque amovible ou réseau.";

    private const int Chunk = 1024 * 1024;

    private readonly List<List<DuplicateRecord>> _groups;
    private readonly Func<string, bool> _isFixed;
    private readonly Func<string, FileAttributes, FileAttributes>? _filter;
    /// <summary>
    /// Paths are compared without regard to case. The value -1 marks a path claimed by more than
    /// one group.
    /// </summary>
    private readonly Dictionary<string, int> _groupOf = new(StringComparer.OrdinalIgnoreCase);

    public DuplicateDeletionCheck(
        IEnumerable<IReadOnlyList<DuplicateRecord>> groups,
        Func<string, bool>? isFixedDrive = null,
        Func<string, FileAttributes, FileAttributes>? attributeFilter = null)
    {
        _groups = new List<List<DuplicateRecord>>();
        // Chemins normalisés et distincts dans chaque groupe : un chemin en double
        // fausserait la comparaison avec lui-même.
        foreach (var group in groups ?? [])
        {
            var members = (group ?? [])
                .Where(r => r is not null && !string.IsNullOrWhiteSpace(r.Path))
                .Select(r => r with { Path = Normalize(r.Path) })
                .DistinctBy(r => r.Path, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // With fewer than two distinct paths there is no copy to keep while another is
            // deleted.
            if (members.Count < 2) continue;
            // Un chemin réclamé par plusieurs groupes : les chemins de ce groupe sont
            // fermés — mieux proposer moins que mal prouver.
            if (members.Any(m => _groupOf.ContainsKey(m.Path)))
            {
                // The shared path is marked -1 so it is never proposed. The group that claimed it
                // first stays in _groups and keeps its other members. This group's members are
                // never added, so its index is never used.
                foreach (var m in members) _groupOf[m.Path] = -1;
                continue;
            }
            var index = _groups.Count;
            _groups.Add(members);
            foreach (var m in members) _groupOf[m.Path] = index;
        }
        _isFixed = isFixedDrive ?? FileProbe.IsFixedDrive;
        _filter = attributeFilter;
    }

    /// <summary>
    /// Relevé au registre : pour chaque groupe de doublons, les membres toujours
    /// présents, fichiers ordinaires de la taille du groupe, avec leur taille et leur
    /// date d'écriture mesurées maintenant. Groupes de moins de deux membres ignorés.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<DuplicateRecord>> Record(IEnumerable<DuplicateGroup> groups, CancellationToken ct)
    {
        var recorded = new List<IReadOnlyList<DuplicateRecord>>();
        foreach (var group in groups ?? [])
        {
            ct.ThrowIfCancellationRequested();
            var members = new List<DuplicateRecord>();
            foreach (var path in group.Paths)
            {
                var direct = FileProbe.Attributes(path, null);
                if (direct is not { } a || FileProbe.NotRegular(a) is not null) continue;
                try
                {
                    // Taille et date lues sur le même handle.
                    using var handle = File.OpenHandle(
                        path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    // A member is recorded only if its size, read on the same handle as its date,
                    // equals the group's size.
                    if (FileProbe.TryGetInfo(handle, out var info) && info.Size == group.Size)
                        members.Add(new DuplicateRecord(path, info.Size, info.LastWrite));
                }
                catch { }
            }
            // As in the constructor, groups with fewer than two recorded members are dropped.
            if (members.Count >= 2) recorded.Add(members);
        }
        return recorded;
    }

    /// <summary>Le chemin figure-t-il proposé dans le résultat sauvegardé ?</summary>
    public bool IsProposed(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && _groupOf.TryGetValue(Normalize(path), out var i) && i >= 0;

    /// <summary>
    /// Membres du groupe qui a réclamé ce chemin à la construction — vide si le
    /// chemin est hors résultat ou porté par un groupe fermé.
    /// </summary>
    public IReadOnlyList<DuplicateRecord> GroupOf(string path) =>
        !string.IsNullOrWhiteSpace(path) && _groupOf.TryGetValue(Normalize(path), out var i) && i >= 0
            ? _groups[i]
            : [];

    /// <summary>
    /// Simulation à l'aperçu : vérifie chaque chemin sélectionné et prouve qu'il est
    /// identique octet à octet à un exemplaire non sélectionné de son groupe, sans
    /// jamais rien modifier. Un seul passage par groupe.
    /// </summary>
    public DuplicateVerdict Simulate(IReadOnlyCollection<string> selected, IProgress<double>? progress, CancellationToken ct)
    {
        // Selected paths are normalized before removing duplicates, so two spellings of one file
        // count once.
        var chosen = (selected ?? [])
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(Normalize).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var chosenSet = chosen.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var entries = new Dictionary<string, DuplicateVerdict.Entry>(StringComparer.OrdinalIgnoreCase);
        var notIdentical = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Total en arithmétique saturée, sur les chemins dédoublés.
        var progressState = new Reporter(
            progress,
            Saturating(chosen
                .Where(IsProposed)
                .Select(p => GroupOf(p).First(r => Same(r.Path, p)).Size)));

        // Chemins hors résultat refusés d'office : jamais comparés, jamais supprimables.
        foreach (var path in chosen.Where(p => !IsProposed(p)))
            entries[path] = new DuplicateVerdict.Entry(NotFromSearch, null, null, null, null);

        // Grouping by group index gives one pass per group, which opens the kept copy once for all
        // of its selected paths.
        foreach (var group in chosen.Where(IsProposed).GroupBy(p => _groupOf[p]))
        {
            ct.ThrowIfCancellationRequested();
            var members = _groups[group.Key];
            var selectedHere = group.ToList();
            var unselected = members.Where(m => !chosenSet.Contains(m.Path)).ToList();
            // When every copy is selected, nothing in the group may be deleted.
            if (unselected.Count == 0)
            {
                foreach (var path in selectedHere)
                    entries[path] = new DuplicateVerdict.Entry(
                        AllSelected, null, null, null, null);
                // Every member of a group has the same size, so the skipped bytes are that size
                // times the number of selected paths.
                progressState.Skip(members[0].Size * selectedHere.Count);
                continue;
            }

            VerifyGroup(members, selectedHere, unselected, entries, notIdentical, progressState, ct);
        }
        progressState.Finish();
        return new DuplicateVerdict(chosen, entries, notIdentical);
    }

    private void VerifyGroup(
        List<DuplicateRecord> members, List<string> selectedHere, List<DuplicateRecord> unselected,
        Dictionary<string, DuplicateVerdict.Entry> entries, HashSet<string> notIdentical,
        Reporter reporter, CancellationToken ct)
    {
        // Exemplaire conservé : le premier non sélectionné dont la taille et la date sont
        // celles de la recherche et dont l'identité (volume, index) est lisible. Son
        // handle reste ouvert pendant toutes les comparaisons du groupe.
        SafeFileHandle? keptHandle = null;
        DuplicateRecord? kept = null;
        FileProbe.Info keptInfo = default;
        foreach (var candidate in unselected)
        {
            var handle = FileProbe.OpenForCompare(candidate.Path, out var raw, out _, _filter);
            if (handle is null) continue;
            var info = Fx(raw);
            // A candidate is kept only if it still has the size and date from the search and a
            // readable identity. Volume 0 with index 0 counts as unreadable.
            if (info.Size != candidate.Size || info.LastWrite != candidate.LastWrite
                || (info.Volume == 0 && info.Index == 0))
            {
                handle.Dispose();
                continue;
            }
            keptHandle = handle;
            kept = candidate;
            keptInfo = info;
            break;
        }

        try
        {
            if (kept is null || keptHandle is null)
            {
                foreach (var path in selectedHere)
                    entries[path] = new DuplicateVerdict.Entry(
                        NoKeptCopy, null, null, null, null);
                reporter.Skip(members[0].Size * selectedHere.Count);
                return;
            }

            // The warning is dropped as soon as one unselected copy still exists on a fixed drive.
            // Otherwise every allowed path in the group carries it.
            var warning = unselected.Any(u => FileProbe.Attributes(u.Path, _filter).HasValue && Steady(u.Path))
                ? null
                : RemovableKeptWarning;
            foreach (var path in selectedHere)
            {
                ct.ThrowIfCancellationRequested();
                // This always finds a record, because the path is proposed in this group.
                var record = members.First(m => Same(m.Path, path));
                var (refusal, info) = VerifyOne(record, kept, keptHandle, keptInfo, reporter, ct);
                if (refusal == NotIdentical) notIdentical.Add(path);
                entries[path] = new DuplicateVerdict.Entry(
                    refusal, kept.Path, keptInfo, info, refusal is null ? warning : null);
            }

            // L'exemplaire conservé doit être resté inchangé pendant toutes les comparaisons.
            if (FileProbe.TryGetInfo(keptHandle, out var after))
            {
                var now = Fx(after);
                if (now.Size == keptInfo.Size && now.LastWrite == keptInfo.LastWrite) return;
            }
            // An earlier refusal for a path is kept. Only paths that were allowed become
            // KeptChanged.
            foreach (var path in selectedHere)
                entries[path] = entries[path] with { Refusal = entries[path].Refusal ?? KeptChanged };
        }
        finally { keptHandle?.Dispose(); }
    }

    private (string? Refusal, FileProbe.Info? Info) VerifyOne(
        DuplicateRecord record, DuplicateRecord kept, SafeFileHandle keptHandle, FileProbe.Info keptInfo,
        Reporter reporter, CancellationToken ct)
    {
        // Corbeille d'abord : un disque sans elle est tranché avant toute comparaison.
        if (!Steady(record.Path))
        {
            reporter.Skip(record.Size);
            return (NoRecycleBin, null);
        }

        using var handle = FileProbe.OpenForCompare(record.Path, out var raw, out var hint, _filter);
        if (handle is null)
        {
            reporter.Skip(record.Size);
            return (hint ?? ReadFailed, null);
        }

        var target = Fx(raw);
        if (target.Size != record.Size || target.LastWrite != record.LastWrite)
        {
            reporter.Skip(record.Size);
            return (Changed, target);
        }
        // Without a readable identity, a hard link to the kept copy cannot be ruled out.
        if (target.Volume == 0 && target.Index == 0)
        {
            reporter.Skip(record.Size);
            return (NoIdentity, target);
        }
        // Same volume and index means a hard link to the kept copy. Deleting it would leave the
        // group with no independent copy.
        if (target.Volume == keptInfo.Volume && target.Index == keptInfo.Index)
        {
            reporter.Skip(record.Size);
            return (SameFile, target);
        }
        // When the sizes already differ, the byte comparison is skipped.
        if (target.Size != keptInfo.Size)
        {
            reporter.Skip(record.Size);
            return (NotIdentical, target);
        }

        var exact = Compare(handle, keptHandle, target.Size, reporter, ct, out var readFailed, record.Path);
        if (readFailed) return (ReadFailed, target);
        if (!exact) return (NotIdentical, target);

        // Le fichier n'a pas changé pendant la lecture.
        if (FileProbe.TryGetInfo(handle, out var after))
        {
            var now = Fx(after);
            if (now.Size == target.Size && now.LastWrite == target.LastWrite) return (null, target);
        }
        return (Changed, target);
    }

    internal Action<string>? AfterCompare { get; init; }

    internal Func<FileProbe.Info, FileProbe.Info>? InfoFilter { get; init; }

    private FileProbe.Info Fx(FileProbe.Info info) => InfoFilter?.Invoke(info) ?? info;

    private bool Compare(
        SafeFileHandle a, SafeFileHandle b,
        long size, Reporter reporter, CancellationToken ct, out bool readFailed, string path)
    {
        readFailed = false;
        var left = ArrayPool<byte>.Shared.Rent(Chunk);
        var right = ArrayPool<byte>.Shared.Rent(Chunk);
        try
        {
            long done = 0;
            while (done < size)
            {
                ct.ThrowIfCancellationRequested();
                // Reads come in blocks of at most 1 MiB. For example, 2.5 MiB is read as 1 MiB, 1
                // MiB, then 0.5 MiB.
                int count = (int)Math.Min(Chunk, size - done);
                if (!ReadExactly(a, left, count, done) || !ReadExactly(b, right, count, done))
                {
                    // A read that fails or hits end of file early is a read failure, not a
                    // difference, so the caller reports ReadFailed rather than NotIdentical.
                    readFailed = true;
                    return false;
                }
                // Rented buffers may be larger than Chunk, so only the first count bytes are
                // compared.
                if (!left.AsSpan(0, count).SequenceEqual(right.AsSpan(0, count)))
                {
                    // The remaining bytes are counted as skipped so the progress total still adds
                    // up when the comparison stops early.
                    reporter.Skip(size - done);
                    return false;
                }
                done += count;
                reporter.Advance(count);
            }
            // This hook runs after all bytes match and before the end-of-file check.
            AfterCompare?.Invoke(path);
            // Fin de fichier : aucun des deux ne doit s'être allongé depuis la stat.
            if (RandomAccess.Read(a, left.AsSpan(0, 1), size) != 0
                || RandomAccess.Read(b, right.AsSpan(0, 1), size) != 0)
                return false;
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch { readFailed = true; return false; }
        finally
        {
            ArrayPool<byte>.Shared.Return(left);
            ArrayPool<byte>.Shared.Return(right);
        }
    }

    private static bool ReadExactly(SafeFileHandle h, byte[] buffer, int count, long offset)
    {
        int total = 0;
        while (total < count)
        {
            int got = RandomAccess.Read(h, buffer.AsSpan(total, count - total), offset + total);
            // Zero bytes read means end of file before count bytes, so the file is shorter than
            // its recorded size.
            if (got <= 0) return false;
            total += got;
        }
        return true;
    }

    /// <summary>Verdict gardé avant la suppression : refuse sauf doublon vérifié et non sélectionné.</summary>
    public string? BeforeDelete(DuplicateVerdict? verdict, string path)
    {
        // With no verdict or no path there is nothing to match, so the deletion is refused.
        if (verdict is null || string.IsNullOrWhiteSpace(path)) return NotFromSearch;
        var key = Normalize(path);
        // This uses this check's own groups, so a verdict built from another result is refused.
        if (!IsProposed(key)) return NotFromSearch;
        var entry = verdict.Get(key);
        if (entry is null) return NotFromSearch;
        if (entry.Refusal is not null) return entry.Refusal;
        var chosen = verdict.Selected.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The selection stored in the verdict is checked again. Every member of the group being
        // selected is still refused.
        if (GroupOf(key).All(m => chosen.Contains(m.Path))) return AllSelected;
        // An allowed entry always has both infos. If either is missing, the deletion is refused.
        if (entry.Kept is not { } kept || entry.KeptInfo is not { } keptInfo
            || entry.Info is not { } info) return KeptChanged;
        // The kept copy must not have been selected itself, or nothing would remain.
        if (chosen.Contains(kept)) return KeptChanged;
        if (!Steady(key)) return NoRecycleBin;

        // L'exemplaire conservé doit être le même fichier, inchangé depuis la simulation.
        using (var fileHandle = FileProbe.OpenForCompare(kept, out var keptRaw, out _, _filter))
        {
            var current = Fx(keptRaw);
            // A missing handle, or any change to size, date, identity or change time of the kept
            // copy, refuses the deletion.
            if (fileHandle is null || current.Size != keptInfo.Size || current.LastWrite != keptInfo.LastWrite
                || current.Volume != keptInfo.Volume || current.Index != keptInfo.Index
                || ChangedSince(keptInfo, current)) return KeptChanged;
        }

        // Le fichier à supprimer doit être celui qui a été comparé, inchangé.
        var record = GroupOf(key).First(m => Same(m.Path, key));
        if (FileProbe.ProbeForDelete(key, out var hint, _filter) is not { } probed)
            return hint ?? ReadFailed;
        var now = Fx(probed);
        if (now.Size != record.Size || now.LastWrite != record.LastWrite) return Changed;
        // A different identity under the same path means the compared file was replaced.
        if (now.Volume != info.Volume || now.Index != info.Index) return Changed;
        if (ChangedSince(info, now)) return Changed;
        // This catches a hard link to the kept copy that was created between the simulation and
        // the deletion.
        if (now.Volume == keptInfo.Volume && now.Index == keptInfo.Index) return SameFile;
        return null;
    }

    /// <summary>true si l'heure de changement NTFS, connue des deux côtés, a bougé.</summary>
    private static bool ChangedSince(FileProbe.Info baseline, FileProbe.Info now) =>
        baseline.ChangeTime != 0 && now.ChangeTime != 0 && baseline.ChangeTime != now.ChangeTime;

    /// <summary>
    /// Any exception from the drive check counts as a drive with no recycle bin.
    /// </summary>
    private bool Steady(string path) { try { return _isFixed(path); } catch { return false; } }

    private static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static long Saturating(IEnumerable<long> values) =>
        Lanvaria.Core.Cleaning.Saturating.Sum(values);

    /// <summary>Normalisation des chemins : chemin complet sans barre finale
    /// (racine exceptée). Échec → chemin brut.</summary>
    internal static string Normalize(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            // The root keeps its trailing backslash. For example, "C:\Temp\" becomes "C:\Temp" and
            // "C:\" stays "C:\".
            return full.Length > 3 ? full.TrimEnd('\\') : full;
        }
        catch { return path; }
    }

    /// <summary>Avancée des octets lus ou sautés, rapportée au plus toutes les 100 ms.</summary>
    private sealed class Reporter
    {
        private const long GrainMs = 100;

        private readonly IProgress<double>? _report;
        private readonly long _total;
        private readonly Stopwatch _clock;
        private long _done;
        private long _last;

        public Reporter(IProgress<double>? progress, long total)
        { _report = progress; _total = total; _clock = Stopwatch.StartNew(); _last = -1000; }

        public void Advance(long bytes) { _done = Lanvaria.Core.Cleaning.Saturating.Add(_done, bytes); Tick(false); }
        public void Skip(long bytes) => Advance(bytes);
        public void Finish() => Tick(true);

        private void Tick(bool final)
        {
            if (_report is null) return;
            var now = _clock.ElapsedMilliseconds;
            if (!final && now - _last < GrainMs) return;
            _last = now;
            // A total of 0 reports 1.0. For example, 250 bytes out of 1000 reports 0.25, and
            // overshoot is capped at 1.0.
            var value = final || _total <= 0 ? 1.0 : Math.Min(1.0, (double)_done / _total);
            // Exceptions thrown by the progress handler are swallowed so they never stop a check.
            try { _report.Report(value); } catch { }
        }
    }
}
