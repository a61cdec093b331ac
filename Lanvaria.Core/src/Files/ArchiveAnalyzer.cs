using System.Text.RegularExpressions;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Files;

/// <summary>
/// Recherche, dans un scan, les archives « rentables » à supprimer après vérification : celles dont
/// le dossier a déjà été extrait à côté, et les paires image / image compressée de même nom dans un
/// même dossier. L'analyse travaille uniquement sur les métadonnées du scan (fichiers de 1 Mo ou plus)
/// et ne peut donc signaler que des archives déjà volumineuses.
/// </summary>
public static class ArchiveAnalyzer
{
    /// <summary>Le dossier frère doit peser au moins cette fraction de l'archive.</summary>
    private const int MinPercentOfArchive = 50;

    /// <summary>Avertissement commun aux trouvailles reposant sur la liste des parties d'un scan.</summary>
    private const string IncompleteNote =
        "La liste des parties peut être incomplète (les fichiers de moins de 1 Mo ne sont pas listés) : la suppression relira le dossier.";

    private static readonly HashSet<string> SingleExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".bz2", ".tbz2", ".xz", ".txz", ".zst"
    };

    private static readonly string[] TarCompressions = { ".gz", ".bz2", ".xz", ".zst" };

    /// <summary>
    /// "name.part01.rar" gives base "name" and index 1. Leading zeros are absorbed by "0*", so
    /// "part001" is also index 1.
    /// </summary>
    private static readonly Regex PartRar = new(@"^(?<b>.+)\.part0*(?<n>\d+)\.rar$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// This needs exactly three digits after ".7z" or ".zip", as in "foo.7z.001".
    /// </summary>
    private static readonly Regex PartNumbered = new(@"^(?<b>.+\.(?:7z|zip))\.(?<n>\d{3})$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Volumes des archives multi-volumes anciennes (.r00, .z01…) : jamais proposés seuls,
    // rattachés à l'archive .rar/.zip de même nom.
    private static readonly Regex OldRar = new(@"^(?<b>.+)\.r\d{2}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex OldZip = new(@"^(?<b>.+)\.z\d{2}$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // Suffixe de copie « nom (1) ».
    private static readonly Regex CopySuffix = new(@"\s*\(\d+\)$",
        RegexOptions.CultureInvariant);

    /// <summary>Compressions des paires image compressée / image nue.</summary>
    private static readonly string[] ImageCompressions = { ".bz2", ".gz", ".xz", ".zst" };

    /// <summary>
    /// Analyse avec la portée par défaut de l'utilisateur courant.
    /// </summary>
    public static IReadOnlyList<ArchiveFinding> Analyze(ScanResult scan)
        => Analyze(scan, ArchiveScope.ForCurrentUser());

    /// <summary>
    /// Cherche les archives à proposer au nettoyage. Trié par taille décroissante. Walker d'arbre
    /// avec try/catch par nœud : un dossier (ou une comparaison) en erreur est sauté, un scan sans
    /// arbre donne une liste vide ; rien ne remonte.
    /// </summary>
    public static IReadOnlyList<ArchiveFinding> Analyze(ScanResult scan, ArchiveScope scope)
    {
        var findings = new List<ArchiveFinding>();
        try
        {
            // A null scan or tree returns an empty list. A null scope falls back to the current
            // user's default.
            if (scan?.Tree == null) return findings;
            scope ??= ArchiveScope.ForCurrentUser();
            var stack = new Stack<DirNode>();
            stack.Push(scan.Tree);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                // Children are queued before the skip checks, so a denied, unreadable or reparse
                // directory does not stop its subdirectories from being visited.
                foreach (var c in node.Children) stack.Push(c);
                if (node.AccessDenied || node.ReadError || node.IsReparsePoint) continue;
                if (node.BigFiles.Count == 0) continue;
                try
                {
                    if (scope.IsExcluded(node.FullPath)) continue;
                    AnalyzeDir(node, findings);
                }
                catch (Exception) { /* ignoré */ }
            }
        }
        catch (Exception) { }
        // Sorting by path after size gives a stable order when two findings have the same size.
        return findings
            .OrderByDescending(f => f.Size)
            .ThenBy(f => f.ArchivePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>Textuel pur, donc valable sur le nom d'un fichier <b>absent</b> du scan.</summary>
    private static bool EndsWithAny(string name, string[] suffixes)
    {
        foreach (var s in suffixes)
            if (name.EndsWith(s, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// Un dossier du scan : une image compressée dont l'image existe à côté,
    /// puis les parties d'archive regroupées dont l'extraction existe à côté.
    /// </summary>
    private static void AnalyzeDir(DirNode dir, List<ArchiveFinding> findings)
    {
        // Entries without a path are dropped, so every later Path.GetFileName has input.
        var files = dir.BigFiles.Where(f => !string.IsNullOrEmpty(f.FullPath)).ToList();
        if (files.Count == 0) return;

        // 1. Paires image / image compressée : « <nom>.img.bz2 » et « <nom>.img » dans un même
        //    dossier, l'image étant au moins aussi grande. Consommées avant le regroupement, ce qui
        //    évite le faux « archive déjà extraite » pour leurs parties .zst/.xz/.gz/.bz2.
        var consumed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This is built only once some file looks like a compressed image. TryAdd keeps the first
        // entry when names differ only by case.
        Dictionary<string, FileEntry>? byName = null;
        foreach (var f in files.OrderBy(f => f.FullPath, StringComparer.OrdinalIgnoreCase))
        {
            var fileName = Path.GetFileName(f.FullPath);
            var image = ImageNameFor(fileName);
            if (image == null) continue;
            if (byName == null)
            {
                byName = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var o in files) byName.TryAdd(Path.GetFileName(o.FullPath), o);
            }
            // The raw image must be at least as large as its compressed form, or no pair is
            // reported.
            if (byName.TryGetValue(image, out var rawFile) && rawFile.LogicalSize >= f.LogicalSize)
            {
                consumed.Add(fileName);
                findings.Add(new ArchiveFinding(f.FullPath, f.LogicalSize, "paire-img", rawFile.FullPath,
                    $"« {image} » et sa version compressée « {fileName} » sont dans le même dossier. " +
                    "Elles sont rapprochées par le nom (le contenu n'est pas comparé) : si tu n'as plus besoin " +
                    "de la version compressée, tu peux la supprimer ; vérifie d'abord que l'image est bien " +
                    "complète.") { Parts = new[] { f.FullPath } });
            }
        }

        // 2. Parties d'archive regroupées. Un lot multi-volume dont la première partie n'est pas
        //    l'indice 1 est ignoré.
        var groups = new Dictionary<string, List<(FileEntry File, Parsed P)>>(StringComparer.OrdinalIgnoreCase);
        // Volumes anciens .rNN/.zNN, indexés par nom de base et extension de l'archive.
        var singles = new Dictionary<string, List<FileEntry>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            var fileName = Path.GetFileName(f.FullPath);
            // Compressed images already reported as pairs are kept out of the grouping.
            if (consumed.Contains(fileName)) continue;
            // OldRar is tried first, and its success alone decides whether the key gets ".rar" or
            // ".zip". "\d{2}" keeps ".rar" itself from matching.
            var oldPart = OldRar.Match(fileName);              // nom « .r00 .. .r99 », pas « .rar »
            var oldSingle = oldPart.Success ? oldPart : OldZip.Match(fileName);   // nom « .z00 .. .z99 »
            if (oldSingle.Success)                             // volume d'une archive multi-volume ancienne
            {
                // This key format must match the lookup below (Base + "|" + ext). The ignore-case
                // dictionary absorbs differences in extension case.
                var gk = oldSingle.Groups["b"].Value + (oldPart.Success ? "|.rar" : "|.zip");
                if (!singles.TryGetValue(gk, out var lst)) singles[gk] = lst = new();
                lst.Add(f);
                continue;
            }
            var info = Parse(fileName);
            if (info == null) continue;
            if (!groups.TryGetValue(info.Value.GroupKey, out var list))
                groups[info.Value.GroupKey] = list = new();
            list.Add((f, info.Value));
        }

        Dictionary<string, DirNode>? siblings = null;
        foreach (var lot in groups.Values)
        {
            // Ties on a duplicated index are broken by path, which makes the first part
            // deterministic.
            var sorted = lot.OrderBy(x => x.P.Index).ThenBy(x => x.File.FullPath, StringComparer.OrdinalIgnoreCase).ToList();
            var first = sorted[0];
            var gm = first.P.Multi;
            // A multi-volume lot whose lowest index is not 1 (for example, only part02 onward
            // listed) is skipped.
            if (gm && first.P.Index != 1) continue;
            var parts = sorted.Select(x => x.File).ToList();

            // Archive .rar/.zip unique : ses volumes anciens (.r00, .z01…) de même nom s'ajoutent
            // aux parties, et l'archive devient multi-parties.
            if (!gm)
            {
                var ext = Path.GetExtension(first.File.FullPath);
                if ((ext.Equals(".rar", StringComparison.OrdinalIgnoreCase)
                     || ext.Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    && singles.TryGetValue(first.P.Base + "|" + ext, out var same))
                {
                    parts.AddRange(same.OrderBy(x => x.FullPath, StringComparer.OrdinalIgnoreCase));
                    gm = true;
                }
            }

            // The sibling map is built at most once per directory, and only when a lot exists.
            siblings ??= BuildSiblings(dir);
            // The archive size is the sum of all listed parts, including old-style volumes.
            var id = parts.Sum(x => x.LogicalSize);
            var match = FindExtractedSibling(siblings, first.P.Base, id);
            if (match.Dir == null) continue;

            var note = $"Un dossier du même nom existe à côté ({ByteFormat.Format(match.Dir.LogicalSize)} " +
                       $"pour une archive de {ByteFormat.Format(id)}). Indice : le nom et la taille seulement, " +
                       "le contenu n'est pas comparé. " +
                       "Si l'archive est une sauvegarde de ce dossier, c'est peut-être ta seule copie : vérifie avant de supprimer.";
            if (match.Approx) note += " Remarque : nom rapproché en ignorant le suffixe (1).";
            if (parts.Count > 1)
                note += " Archive en plusieurs parties, à traiter ensemble : " +
                        string.Join(", ", parts.Select(x => Path.GetFileName(x.FullPath))) + ".";
            // Only multi-part archives get this note, because parts under 1 MB are absent from the
            // scan.
            if (gm) note += " " + IncompleteNote;

            findings.Add(new ArchiveFinding(first.File.FullPath, id, "extraite", match.Dir.FullPath, note)
            {
                Parts = parts.Select(x => x.FullPath).ToList(),
                MultiPart = gm
            });
        }
    }

    private static Dictionary<string, DirNode> BuildSiblings(DirNode dir)
    {
        var map = new Dictionary<string, DirNode>(StringComparer.OrdinalIgnoreCase);
        // Among children whose names differ only by case, the first one kept wins.
        foreach (var c in dir.Children) map.TryAdd(c.Name, c);
        return map;
    }

    private static (DirNode? Dir, bool Approx) FindExtractedSibling(
        Dictionary<string, DirNode> siblings, string baseName, long archiveSize)
    {
        // A zero-size archive would pass the size test against any folder, so it never matches.
        if (archiveSize <= 0) return (null, false);
        var approx = false;
        foreach (var name in SiblingNames(baseName))
        {
            // approx turns true once the exact name has failed, so a hit on the stripped name is
            // flagged. "photos (1)" tries "photos (1)", then "photos".
            if (siblings.TryGetValue(name, out var d) && Qualifies(d, archiveSize)) return (d, approx);
            approx = true;
        }
        return (null, false);
    }

    /// <summary>Noms de dossier frères à tester : le nom exact, puis celui sans suffixe de copie.</summary>
    internal static IEnumerable<string> SiblingNames(string baseName)
    {
        yield return baseName;
        var stripped = CopySuffix.Replace(baseName, "");
        // An empty result (a base that was only "(1)") or an unchanged name is not offered again.
        if (stripped.Length > 0 && stripped != baseName) yield return stripped;
    }

    /// <summary>
    /// Nom du dossier dans lequel l'archive aurait été extraite, ou <c>null</c> si le fichier n'est
    /// pas la partie par laquelle démarre l'archive (partie hors indice 1, volume ancien, nom non reconnu).
    /// </summary>
    internal static string? ExtractedBaseName(string archiveName)
    {
        // « .r00 .. .r99 » / « .z00 .. .z99 » : jamais un point d'entrée.
        if (string.IsNullOrEmpty(archiveName) || OldRar.IsMatch(archiveName) || OldZip.IsMatch(archiveName))
            return null;
        var p = Parse(archiveName);
        return p == null || (p.Value.Multi && p.Value.Index != 1) ? null : p.Value.Base;
    }

    /// <summary>
    /// Nom de l'image qu'une version compressée embarque, ou <c>null</c> si le nom ne désigne pas une
    /// image compressée.
    /// </summary>
    internal static string? ImageNameFor(string compressedName)
    {
        if (string.IsNullOrEmpty(compressedName) || !EndsWithAny(compressedName, ImageCompressions)) return null;
        // EndsWithAny guarantees a dot, so LastIndexOf is never -1. "disk.img.xz" gives
        // "disk.img".
        var raw = compressedName[..compressedName.LastIndexOf('.')];
        return raw.EndsWith(".img", StringComparison.OrdinalIgnoreCase)
            || raw.EndsWith(".iso", StringComparison.OrdinalIgnoreCase)
            ? raw
            : null;
    }

    /// <summary>Répertoire candidat : pas de point de reparse, lisible, au moins un fichier, et assez gros par rapport à l'archive.</summary>
    private static bool Qualifies(DirNode d, long archiveSize) =>
        !d.IsReparsePoint && !d.AccessDenied && !d.ReadError && d.FileCount >= 1
        && d.LogicalSize * 100 >= archiveSize * MinPercentOfArchive;

    private readonly record struct Parsed(string Base, string GroupKey, int Index, bool Multi);

    /// <summary>Classifie un nom : parties regroupées, archive unique compressée, ou non reconnu.</summary>
    private static Parsed? Parse(string name)
    {
        var m = PartRar.Match(name);
        if (m.Success)
            return new Parsed(m.Groups["b"].Value, "rar|" + m.Groups["b"].Value,
                int.TryParse(m.Groups["n"].Value, out var rn) ? rn : 0, true);
        m = PartNumbered.Match(name);
        if (m.Success)
        {
            var full = m.Groups["b"].Value;                          // « foo.7z » pour « foo.7z.001 »
            // Base drops the archive extension, but the group key keeps it, so "foo.7z.001" and
            // "foo.zip.001" form separate lots.
            return new Parsed(full[..full.LastIndexOf('.')], "num|" + full,
                int.TryParse(m.Groups["n"].Value, out var nn) ? nn : 0, true);
        }

        var ext = Path.GetExtension(name);
        if (!SingleExt.Contains(ext)) return null;
        var b = name[..^ext.Length];
        // Only a compression suffix strips an inner ".tar": "backup.tar.gz" gives "backup", and
        // "backup.tgz" also gives "backup".
        if (TarCompressions.Contains(ext, StringComparer.OrdinalIgnoreCase)
            && b.EndsWith(".tar", StringComparison.OrdinalIgnoreCase)) b = b[..^4];
        // A bare name such as ".zip" leaves an empty base and is rejected.
        if (b.Length == 0) return null;
        // The key holds the full name, so each single archive is a lot of its own with index 1.
        return new Parsed(b, "one|" + name, 1, false);
    }
}

/// <summary>
/// Partie d'archive relevée au scan : chemin, taille et date de dernière écriture.
/// </summary>
public sealed record ArchivePart(string Path, long Size, long LastWrite);
