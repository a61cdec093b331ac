namespace Lanvaria.Core.Games;

/// <summary>
/// Bibliothèque de jeux installés : compose un détecteur par launcher pris en
/// charge derrière un cache unique, regroupe les résultats par launcher, garde un
/// seul jeu par dossier d'installation et trie le résultat.
/// </summary>
/// <remarks>
/// Ordre de priorité (<see cref="Priority" />) : Steam, Epic, Ubisoft, Battle.net,
/// Riot, Rockstar, Autre. Quand deux jeux occupent le même dossier, celui du launcher
/// le plus prioritaire est conservé et reçoit les chemins additionnels de l'autre.
/// </remarks>
public sealed class GameLibrary
{
    // Détecteurs dans l'ordre fourni.
    private readonly IReadOnlyList<IGameDetector> _detectors;

    /// <summary>Construit une bibliothèque sur la liste de détecteurs fournie.</summary>
    public GameLibrary(IEnumerable<IGameDetector> detectors)
    {
        // The list is copied once because GetAllAsync pairs each result with the detector at the
        // same index, so the order must not change after construction.
        _detectors = detectors.ToList();
    }

    /// <summary>
    /// Ordre de priorité utilisé pour la fusion : Steam, Epic, Ubisoft, Battle.net,
    /// Riot, Rockstar, Autre.
    /// </summary>
    public static IReadOnlyList<Launcher> Priority { get; } =
    [
        Launcher.Steam,
        Launcher.Epic,
        Launcher.Ubisoft,
        Launcher.BattleNet,
        Launcher.Riot,
        Launcher.Rockstar,
        Launcher.Autre
    ];

    /// <summary>
    /// Compose un détecteur par launcher pris en charge, chacun derrière un cache
    /// (un seul passage disque), plus un détecteur de repli sur les clés de
    /// désinstallation qui reçoit ces détecteurs mis en cache.
    /// </summary>
    public static IReadOnlyList<IGameDetector> CreateDetectors(
        Common.IRegistryReader registry, Software.InstalledProgramsProvider programs, IEnumerable<string> extraGameRoots)
    {
        var launcherDetectors =
            new IGameDetector[]
            {
                new SteamDetector(registry),
                new EpicDetector(),
                new UbisoftDetector(registry, programs),
                new RockstarDetector(registry, programs),
                new BattleNetDetector(programs),
                new RiotDetector(programs)
            }.Select(d => (IGameDetector)new CachedGameDetector(d)).ToList();
        // The fallback detector comes last and gets the same cached instances that are in this
        // list. Any launcher scan it triggers shares one Lazy run with GetAllAsync.
        return new List<IGameDetector>(launcherDetectors)
        {
            new UninstallKeyGameDetector(programs, extraGameRoots, launcherDetectors)
        };
    }

    /// <summary>Bibliothèque sur les détecteurs du poste courant.</summary>
    public static GameLibrary ForCurrentMachine(
        Common.IRegistryReader registry, Software.InstalledProgramsProvider programs, IEnumerable<string> extraGameRoots)
        => new(CreateDetectors(registry, programs, extraGameRoots));

    /// <summary>
    /// Lance chaque détecteur sur le thread pool en parallèle, regroupe les résultats
    /// par launcher, cumule avertissements et notes dans l'ordre de
    /// <see cref="Priority" />, puis garde un seul jeu par dossier.
    /// </summary>
    /// <remarks>
    /// Un résultat nul devient un échec du launcher ; une exception inattendue d'un
    /// détecteur devient un échec portant le nom du type d'exception.
    /// </remarks>
    /// <param name="ct">Annulation demandée par l'utilisateur.</param>
    public async Task<GameLibraryResult> GetAllAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // Les résultats suivent l'ordre des détecteurs.
        GameDetectionResult[] results = await Task.WhenAll(_detectors.Select(d =>
            Task.Run(() => RunOne(d, ct), ct))).ConfigureAwait(false);

        ct.ThrowIfCancellationRequested();
        var perLauncher = new Dictionary<Launcher, GameDetectionResult>();
        for (var i = 0; i < results.Length; i++)
        {
            // WhenAll keeps input order, so results[i] belongs to _detectors[i]. Several detectors
            // can report the same launcher and get merged.
            var launcher = _detectors[i].Launcher;
            perLauncher[launcher] = perLauncher.TryGetValue(launcher, out var prev)
                ? Merge(prev, results[i]) : results[i];
        }

        var warnings = new List<string>();
        var notes = new List<string>();
        var complete = true;
        // Launchers missing from Priority all share the last rank. ThenBy on the enum keeps their
        // warning and note order deterministic.
        foreach (var l in perLauncher.Keys.OrderBy(Rank).ThenBy(l => l))
        {
            var r = perLauncher[l];
            complete &= r.Complete;
            warnings.AddRange(r.Warnings);
            notes.AddRange(r.Notes);
        }

        // Arguments are evaluated left to right. Deduplicate adds its folder notes before
        // notes.Distinct() copies the list, so those notes are included.
        return new GameLibraryResult(
            Deduplicate(perLauncher, notes),
            complete,
            perLauncher,
            warnings.Distinct().ToList(),
            notes.Distinct().ToList());
    }

    private static GameDetectionResult RunOne(IGameDetector detector, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            return detector.Detect() ?? GameDetectorSupport.Failed(detector.Launcher, "résultat vide");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept, and the message is dropped.
            return GameDetectorSupport.Failed(detector.Launcher, ex.GetType().Name);
        }
    }

    // Deux résultats du même launcher : jeux mis bout à bout, complétude en ET,
    // avertissements et notes sans doublons.
    private static GameDetectionResult Merge(GameDetectionResult a, GameDetectionResult b)
    {
        return new GameDetectionResult(
            a.Games.Concat(b.Games).ToList(),
            a.Complete && b.Complete,
            a.Warnings.Concat(b.Warnings).Distinct().ToList(),
            a.Notes.Concat(b.Notes).Distinct().ToList());
    }

    // Position du launcher dans Priority ; un launcher absent passe en dernier.
    private static int Rank(Launcher launcher)
    {
        for (var i = 0; i < Priority.Count; i++)
        {
            if (Priority[i] == launcher)
                return i;
        }
        return Priority.Count;
    }

    // Un dossier = un jeu : le premier rencontré dans l'ordre de priorité est gardé,
    // les suivants du même dossier lui cèdent leurs chemins et laissent une note.
    private static IReadOnlyList<InstalledGame> Deduplicate(
        Dictionary<Launcher, GameDetectionResult> perLauncher, List<string> notes)
    {
        // This order decides which entry wins a shared folder: priority rank, enum value, name
        // ignoring case, exact name, then Id. The winner therefore never depends on which thread
        // finished first.
        var all = perLauncher.SelectMany(kv => kv.Value.Games)
            .OrderBy(g => Rank(g.Launcher))
            .ThenBy(g => g.Launcher)
            .ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Name, StringComparer.Ordinal)
            .ThenBy(g => g.Id, StringComparer.Ordinal)
            .ToList();

        var kept = new List<InstalledGame>();
        var byPath = new Dictionary<string, InstalledGame>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in all)
        {
            var key = PathKey(game.InstallPath);
            // A game without a usable path never collides, so it is always kept.
            if (key is null)
            {
                kept.Add(game);
                continue;
            }

            if (byPath.TryGetValue(key, out var seen))
            {
                var merged = MergeFolders(seen, game);
                // MergeFolders returns the same instance when it adds nothing, so the stored entry
                // is left alone.
                if (!ReferenceEquals(merged, seen))
                {
                    kept[kept.IndexOf(seen)] = merged;
                    byPath[key] = merged;
                }
                // The note is added even when the loser brought no new path.
                notes.Add($"« {game.Name} » ({GameDetectorSupport.LauncherLabel(game.Launcher)}) occupe le même dossier que « {seen.Name} » " +
                          $"({GameDetectorSupport.LauncherLabel(seen.Launcher)}) : une seule entrée est gardée, celle de {GameDetectorSupport.LauncherLabel(seen.Launcher)} ; " +
                          $"l'action de désinstallation de {GameDetectorSupport.LauncherLabel(game.Launcher)} n'est pas conservée.");
                continue;
            }

            byPath[key] = game;
            kept.Add(game);
        }

        // Priority only picks winners. The returned list is sorted by name, then launcher.
        return kept
            .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(g => g.Name, StringComparer.Ordinal)
            .ThenBy(g => g.Launcher)
            .ThenBy(g => g.Id, StringComparer.Ordinal)
            .ToList();
    }

    // Fusion de deux enregistrements du même dossier : le gagnant reste tel quel et
    // reçoit, en chemins additionnels, les chemins du perdant qu'il n'a pas déjà.
    private static InstalledGame MergeFolders(InstalledGame winner, InstalledGame loser)
    {
        // Comparaison sur la forme canonique des chemins.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var winnerKey = PathKey(winner.InstallPath);
        if (winnerKey is not null)
            seenKeys.Add(winnerKey);
        var additional = new List<string>();
        // Order: the winner's existing extras, then the loser's main path, then the loser's
        // extras. Duplicates by key and the winner's own folder are dropped. Example: winner
        // extras ["D:\X"], loser extras ["d:\x\", "E:\X"] gives ["D:\X", "E:\X"].
        foreach (var path in (winner.AdditionalInstallPaths ?? [])
                     .Concat([loser.InstallPath])
                     .Concat(loser.AdditionalInstallPaths ?? []))
        {
            var key = PathKey(path);
            if (key is not null && seenKeys.Add(key))
                additional.Add(GameDetectorSupport.TrimSeparators(path.Trim()));
        }
        // If no path was added, the same winner instance is returned so the caller skips the
        // replacement.
        if (additional.SequenceEqual(winner.AdditionalInstallPaths ?? []))
            return winner;

        return winner with { AdditionalInstallPaths = additional };
    }

    // Forme canonique d'un chemin : chemin complet sans séparateur final, en forme
    // longue si le dossier existe ; le chemin brut si la normalisation échoue.
    private static string? PathKey(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var full = GameDetectorSupport.TrimSeparators(
                Path.GetFullPath(path.Trim().Replace('/', '\\')));
            // Only existing folders are expanded to long form, so a short and a long spelling of
            // the same folder get the same key.
            if (Directory.Exists(full))
                full = GameDetectorSupport.TrimSeparators(Caches.PathExpander.ToLongPath(full));
            return full;
        }
        catch (Exception)
        {
            // The fallback key is the trimmed raw path, which is still compared ignoring case.
            return path.Trim();
        }
    }
}
