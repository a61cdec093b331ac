using System.Diagnostics;
using System.IO.Enumeration;

namespace Lanvaria.Core.Scan;

/// <summary>
/// Scanner de disque. Enumeration directe (<see cref="FileSystemEnumerable{T}.FindTransform"/>) pour
/// eviter l'allocation d'un FileSystemInfo par entree. Le plan DFS est construit a la volee :
/// chaque entree rencontree est soit une feuille, soit un noeud enfant dont l'enumeration est differee a son depilage.
/// Tout fichier visible devient une feuille, et les tailles sont propagees a rebours apres coup dans l'ordre
/// inverse du plan.
/// </summary>
public sealed class DiskScanner
{
    /// <summary>Seuil a partir duquel un fichier figure parmi les gros fichiers de son dossier (1 Mio).</summary>
    private const long BigFileThreshold = 1_048_576L;

    /// <summary>Nombre de plus gros fichiers conserves pour l'ensemble de l'analyse.</summary>
    private const int Top = 50;

    /// <summary>Etiquette des fichiers sans extension.</summary>
    private const string NoExtension = "(aucune)";

    /// <summary>
    /// Frequence de rafraichissement de la progression, en ms, evitant de saturer l'IProgress.
    /// </summary>
    private const long ReportIntervalMs = 100;

    /// <summary>Intervalle de verification du jeton d'annulation au sein d'un repertoire volumineux.</summary>
    private const int CheckEvery = 256;

    /// <summary>
    /// Fichier dont la taille sur disque peut differer de la longueur lue : fichier epars, comprime ou stocke hors
    /// ligne. Seuls ces fichiers declenchent la lecture de la taille reelle, pour les autres <c>SizeOnDisk == Length</c>.
    /// </summary>
    private const FileAttributes NeedsNativeSize = FileAttributes.SparseFile | FileAttributes.Compressed | FileAttributes.Offline;

    /// <summary>
    /// Lance l'analyse sur un thread de pool : l'enumeration et les metadonnees sont bloquantes.
    /// </summary>
    public Task<ScanResult> ScanAsync(
        string root,
        IReadOnlySet<string> exclusions,
        IProgress<ScanProgress>? progress,
        CancellationToken ct)
        => Task.Run(() => Scan(root, exclusions, progress, ct), ct);

    /// <summary>
    /// Moteur d'analyse, en deux phases en memoire.
    /// </summary>
    private static ScanResult Scan(string root, IReadOnlySet<string> exclusions, IProgress<ScanProgress>? progress,
        CancellationToken ct)
    {
        var state = new ScanState { Progress = progress, Root = root };

        // A missing root fails at once, before any drive or tree work, so a bad path never yields
        // an empty result.
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException("Dossier introuvable : " + root);
        }

        var startedAt = DateTime.UtcNow;
        state.Clock = Stopwatch.StartNew();

        var totalSpace = 0L;
        var freeSpace = 0L;
        try
        {
            // For "D:\Photos" the drive is "D:\". Any failure leaves both sizes at 0, which the
            // result carries as unknown.
            var drive = new DriveInfo(Path.GetPathRoot(root) ?? root);
            totalSpace = drive.TotalSize;
            freeSpace = drive.AvailableFreeSpace;
        }
        catch (Exception) // lecteur reseau ou indisponible : la barre « reste » n'est simplement pas affichee.
        {
            totalSpace = freeSpace = 0;
        }

        // Exclusions match on full path, with trailing backslashes trimmed and case ignored, so
        // "C:\Temp\" excludes "c:\temp".
        var excluded = new HashSet<string>(exclusions.Select(Normalize), StringComparer.OrdinalIgnoreCase);

        // "D:\Photos\" gives "Photos". A drive root such as "C:\" yields an empty name, so the
        // path itself is used.
        var rootName = Path.GetFileName(root.TrimEnd('\\'));
        var rootNode = new DirNode(rootName.Length > 0 ? rootName : root, root, null);

        // Plan DFS : les noeuds explores dans l'ordre de leur depilage, un parent precedant toujours ses enfants,
        // accompagnes de l'horodatage du repertoire.
        var plan = new List<(DirNode Node, DateTime FolderWrite)>();

        // Noeuds dont le contenu doit encore etre lu. Les exclus et les points de reparse n'y entrent jamais.
        var pending = new Stack<(DirNode Node, DateTime FolderWrite)>();
        // The root has no parent listing to give it a folder timestamp. If it holds no file at any
        // depth, its age stays DateTime.MinValue.
        pending.Push((rootNode, DateTime.MinValue));

        // Tas des plus gros fichiers, limite a Top entrees : son sommet est le plus petit d'entre eux.
        var topFiles = new PriorityQueue<FileEntry, long>();

        // Detail du volume, agrege aussitot : la liste de tous les fichiers n'existe nulle part. Hash ordinal ignorant
        // la casse, « .Jpg » et « .jpg » forment une seule entree.
        state.ExtByHash = new Dictionary<int, ExtAcc>();
        state.ExtCollisions = new Dictionary<string, ExtAcc>(StringComparer.Ordinal);
        state.NoExt = new ExtAcc(NoExtension);

        // Lot d'enumeration reutilise d'un repertoire a l'autre.
        var buffer = new List<RawEntry>();

        // AttributesToSkip None keeps hidden and system entries, which the default options skip.
        // IgnoreInaccessible false makes a denied folder throw, so it can be flagged below.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
            ReturnSpecialDirectories = false,
        };

        state.Files = 0;
        state.Bytes = 0;
        state.LastReport = -ReportIntervalMs;

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();

            var (node, folderWrite) = pending.Pop();

            // Entries read before an enumeration failure stay in the buffer and are still counted.
            buffer.Clear();
            var disappeared = false;
            try
            {
                foreach (var raw in new FileSystemEnumerable<RawEntry>(node.FullPath, Transform, options))
                {
                    buffer.Add(raw);

                    if (buffer.Count % CheckEvery == 0)
                    {
                        ct.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                node.AccessDenied = true;
            }
            catch (Exception ex) when (ex is DirectoryNotFoundException or IOException)
            {
                // A failure on the root itself, or with the root gone, aborts the whole scan.
                if (node.Parent is null || !Directory.Exists(root))
                {
                    // Le disque a disparu en cours d'analyse (debranchement, lecteur reseau tombe) : une analyse
                    // partielle serait indiscernable d'un veritable dossier vide.
                    throw new IOException("Le disque ou le dossier analysé n'est plus accessible : " + root, ex);
                }

                // Only a folder that no longer exists is dropped. One that exists but cannot be
                // read stays in the tree, flagged.
                if (!Directory.Exists(node.FullPath))
                {
                    disappeared = true; // dossier supprime en cours d'analyse par un autre processus.
                }
                else
                {
                    node.ReadError = true;
                }
            }

            if (disappeared)
            {
                // A dropped folder never enters the plan, so it adds nothing to any total. The
                // root cannot reach here, because its failures throw above.
                node.Parent?.Children.Remove(node);
                continue;
            }

            // Noeud explore : retenu pour la propagation des totaux.
            plan.Add((node, folderWrite));

            var childrenLastWrite = DateTime.MinValue;
            // A drive root like "C:\" already ends with a separator. Appending another would give
            // "C:\\x".
            var prefix = node.FullPath.EndsWith('\\') ? node.FullPath : node.FullPath + '\\';

            // Annulation et progression verifiees periodiquement au sein d'un repertoire volumineux.
            var sinceCheck = 0;
            foreach (var e in buffer)
            {
                // This counter is kept apart from the one in the reading loop, which only checks
                // while entries are read.
                if (++sinceCheck % CheckEvery == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    ReportProgress(node.FullPath, ref state);
                }

                // An excluded folder or file is neither in the tree nor counted.
                if (excluded.Count > 0 && excluded.Contains(Normalize(prefix + e.Name)))
                {
                    continue;
                }

                if (e.IsDirectory)
                {
                    var childPath = prefix + e.Name;
                    // Reparse directories are added before the check, so they appear with zero
                    // sizes and no children.
                    var child = new DirNode(e.Name, childPath, node);
                    node.Children.Add(child);

                    // Point de reparse (jonction, lien symbolique) : conserve dans l'arborescence mais jamais parcouru.
                    if ((e.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        child.IsReparsePoint = true;
                        // A reparse directory is not in the plan, so this timestamp never raises
                        // the parent's age.
                        child.LastWriteUtc = e.LastWriteUtc;
                        continue;
                    }

                    // The folder timestamp is used later only if no file is found beneath it. The
                    // stack is LIFO, so the last pushed child is explored first.
                    pending.Push((child, e.LastWriteUtc));
                    continue;
                }

                var isReparsePoint = (e.Attributes & FileAttributes.ReparsePoint) != 0;

                // Fichier point de reparse : compte pour une taille nulle.
                var logicalSize = isReparsePoint ? 0 : e.Length;
                string? fullPath = null;
                long onDisk;
                if (isReparsePoint)
                {
                    onDisk = 0;
                }
                else if ((e.Attributes & NeedsNativeSize) != 0)
                {
                    // Only these attributes cost a native lookup. The path built here is reused
                    // for the file entry below.
                    onDisk = SizeOnDisk.Get(fullPath = prefix + e.Name, logicalSize, e.Attributes);
                }
                else
                {
                    onDisk = logicalSize;
                }

                // Until propagation these hold only this folder's own files.
                node.LogicalSize += logicalSize;
                node.SizeOnDisk += onDisk;
                node.FileCount++;
                state.Files++;
                // Progress bytes are on-disk sizes.
                state.Bytes += onDisk;

                if (e.LastWriteUtc > childrenLastWrite)
                {
                    childrenLastWrite = e.LastWriteUtc;
                }

                // Detail du volume : total et compte par extension.
                var extAcc = GetAcc(Path.GetExtension(e.Name.AsSpan()), ref state);
                extAcc.Size += onDisk;
                extAcc.Count++;

                // Top 50 des gros fichiers : une entree n'est instanciee que pour un gros fichier ou un candidat au top.
                var isBig = logicalSize >= BigFileThreshold;
                // Peek is reached only with the heap full, never on an empty queue. A tie with the
                // current smallest does not displace it.
                var qualifiesForTop = topFiles.Count < Top || onDisk > topFiles.Peek().SizeOnDisk;
                if (isBig || qualifiesForTop)
                {
                    var fe = new FileEntry(fullPath ?? prefix + e.Name, logicalSize, onDisk, e.LastWriteUtc);
                    if (isBig)
                    {
                        node.BigFiles.Add(fe);
                    }

                    if (qualifiesForTop)
                    {
                        topFiles.Enqueue(fe, onDisk);
                        if (topFiles.Count > Top)
                        {
                            // Evicts the smallest, keeping exactly Top entries.
                            topFiles.Dequeue();
                        }
                    }
                }

                // Agregat des fichiers hors gros fichiers.
                if (!isBig)
                {
                    // Before propagation, a folder's big files plus its small-file count equal its
                    // own FileCount.
                    node.SmallFilesSize += onDisk;
                    node.SmallFilesCount++;
                }
            }

            // This holds file ages only. Subfolder ages are merged during propagation.
            node.LastWriteUtc = childrenLastWrite;
            ReportProgress(node.FullPath, ref state);
        }

        // A cancellation during the last directory throws here instead of returning partial
        // totals.
        ct.ThrowIfCancellationRequested();

        // Propagation a rebours : un parent precede toujours ses enfants dans le plan, il a donc recu tous leurs
        // totaux avant d'ajouter les siens a son propre parent.
        for (var i = plan.Count - 1; i >= 0; i--)
        {
            var (node, folderWrite) = plan[i];
            // This is tested before the fallback, so an age taken only from the folder's own
            // timestamp never climbs to the parent.
            var withWrite = node.LastWriteUtc != DateTime.MinValue;

            // Repertoire vide ou sans fichier visible : l'horodatage du repertoire tient lieu d'age.
            if (!withWrite)
            {
                node.LastWriteUtc = folderWrite;
            }

            var parent = node.Parent;
            if (parent is not null)
            {
                // Only these totals climb. BigFiles and the small-file aggregate stay per folder.
                parent.LogicalSize += node.LogicalSize;
                parent.SizeOnDisk += node.SizeOnDisk;
                parent.FileCount += node.FileCount;

                // A child with no own files but a dated descendant already holds that date,
                // because descendants come later in the plan.
                if (withWrite && node.LastWriteUtc > parent.LastWriteUtc)
                {
                    parent.LastWriteUtc = node.LastWriteUtc;
                }
            }
        }

        // Rapport final, hors temporisation.
        state.Progress?.Report(new ScanProgress(state.Root, state.Files, state.Bytes, state.Root));

        // PriorityQueue n'expose pas d'ordre fiable a l'enumeration : defilement ordonne explicite.
        var ordered = new List<FileEntry>(topFiles.Count);
        while (topFiles.Count > 0)
        {
            ordered.Add(topFiles.Dequeue());
        }
        // The queue yields the smallest first, so reversing puts the largest first.
        ordered.Reverse();

        // Agregation du detail, une fois l'enumeration achevee.
        var byExtension = state.ExtByHash.Values.Concat(state.ExtCollisions.Values).Append(state.NoExt)
            .Where(a => a.Count > 0)
            .Select(a => new ExtensionStat(a.Ext, a.Size, a.Count))
            .OrderByDescending(x => x.SizeOnDisk)
            .ToList();

        state.Clock.Stop();
        return new ScanResult(root, rootNode, ordered, byExtension, startedAt, state.Clock.Elapsed, totalSpace, freeSpace);
    }

    /// <summary>
    /// Only trailing backslashes are trimmed. Case is left to the comparer.
    /// </summary>
    private static string Normalize(string path) => path.TrimEnd('\\');

    /// <summary>
    /// The entry is valid only during the callback, so the name is copied to a string. Directories
    /// get length 0.
    /// </summary>
    private static RawEntry Transform(ref FileSystemEntry e) => new(
        e.FileName.ToString(),
        e.IsDirectory,
        e.Attributes,
        e.IsDirectory ? 0 : e.Length,
        e.LastWriteTimeUtc.UtcDateTime);

    /// <summary>
    /// Etat de l'analyse en cours, partage par reference avec les methodes de progression et de detail.
    /// </summary>
    private struct ScanState
    {
        /// <summary>
        /// This struct is passed by ref. A copy would lose LastReport updates and break the
        /// throttling.
        /// </summary>
        public IProgress<ScanProgress>? Progress;

        /// <summary>Chronometre de l'analyse.</summary>
        public Stopwatch Clock;

        /// <summary>Horodatage du dernier rapport, 100 ms en arriere au depart pour que le premier soit immediat.</summary>
        public long LastReport;

        /// <summary>Racine, reprise dans chaque rapport.</summary>
        public string Root;

        /// <summary>Compteurs cumulatifs, transmis a chaque rapport.</summary>
        public long Files;

        public long Bytes;

        /// <summary>Accumulateur partage des fichiers sans extension.</summary>
        public ExtAcc NoExt;

        /// <summary>Extensions indexees par leur code de hachage ordinal ignorant la casse.</summary>
        public Dictionary<int, ExtAcc> ExtByHash;

        /// <summary>Extensions en collision de hash, sans lesquelles une collision fusionnerait les compteurs de deux extensions.</summary>
        public Dictionary<string, ExtAcc> ExtCollisions;
    }

    /// <summary>
    /// Accumulation du detail du volume : somme des tailles sur disque et decompte des fichiers pour une extension
    /// donnee.
    /// </summary>
    private sealed class ExtAcc(string ext)
    {
        public string Ext { get; } = ext;

        /// <summary>
        /// These fields are updated in place through the instance GetAcc returns.
        /// </summary>
        public long Size;

        public long Count;
    }

    /// <summary>
    /// Constitue le rapport periodique de la progression et le transmet, au plus une fois par intervalle.
    /// </summary>
    private static void ReportProgress(string dir, ref ScanState rs)
    {
        if (rs.Progress is null)
        {
            return;
        }

        var now = rs.Clock.ElapsedMilliseconds;
        // With a 100 ms interval, calls at 0, 40 and 130 ms send only the first and third.
        if (now - rs.LastReport < ReportIntervalMs)
        {
            return;
        }

        rs.LastReport = now;

        rs.Progress.Report(new ScanProgress(rs.Root, rs.Files, rs.Bytes, dir));
    }

    /// <summary>
    /// Accumulateur de l'extension donnee, retrouve par son code de hachage ignorant la casse ;
    /// <see cref="ExtAcc.Ext"/> porte l'extension en minuscules.
    /// </summary>
    private static ExtAcc GetAcc(ReadOnlySpan<char> ext, ref ScanState rs)
    {
        if (ext.Length == 0)
        {
            return rs.NoExt;
        }

        // The first extension seen for a hash owns that slot. A different extension with the same
        // hash goes to ExtCollisions, keyed by its lowercase form.
        var hash = string.GetHashCode(ext, StringComparison.OrdinalIgnoreCase);
        if (rs.ExtByHash.TryGetValue(hash, out var acc))
        {
            // Ext is stored lowercase, so ".JPG" matches ".jpg".
            if (ext.Equals(acc.Ext, StringComparison.OrdinalIgnoreCase))
            {
                return acc;
            }

            // Collision de hash entre deux extensions distinctes.
            var lower = ext.ToString().ToLowerInvariant();
            if (!rs.ExtCollisions.TryGetValue(lower, out acc))
            {
                rs.ExtCollisions[lower] = acc = new ExtAcc(lower);
            }

            return acc;
        }

        return rs.ExtByHash[hash] = new ExtAcc(ext.ToString().ToLowerInvariant());
    }

    /// <summary>
    /// Ligne brute deballee par le transformateur : une <see cref="FileSystemEntry"/> n'etant qu'une vue, rien
    /// ne peut survivre a la passe suivante de l'enumerateur.
    /// </summary>
    private readonly record struct RawEntry(
        string Name, bool IsDirectory, FileAttributes Attributes, long Length, DateTime LastWriteUtc);
}
