using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// Detects games from the uninstall registry.
///
/// A registered program counts as a game when its folder lies under a games
/// folder: one that was configured, or one where another launcher keeps its
/// own games. Folders another launcher already lists are left to it, so
/// nothing appears twice.
public sealed class UninstallKeyGameDetector : IGameDetector
{
    private readonly InstalledProgramsProvider _programs;
    private readonly IEnumerable<string>? _gameRoots;
    private readonly IEnumerable<IGameDetector>? _others;

    public UninstallKeyGameDetector(InstalledProgramsProvider programs, IEnumerable<string>? gameRoots = null, IEnumerable<IGameDetector>? others = null)
    {
        _programs = programs;
        _gameRoots = gameRoots;
        _others = others;
    }

    public Launcher Launcher => Launcher.Autre;

    /// <summary>
    /// Never throws. Each failure becomes a problem and the games gathered so far are still
    /// returned.
    /// </summary>
    public GameDetectionResult Detect()
    {
        var problems = new List<string>();
        var notes = new List<string>();
        var games = new List<InstalledGame>();

        try
        {
            var roots = new List<string>();
            // No configured roots means only the folders deduced from other launchers are used.
            foreach (var raw in _gameRoots ?? Array.Empty<string>())
            {
                var root = GameDetectorSupport.NormalizeFolder(raw);
                if (root is null) { notes.Add($"Dossier de jeux ignoré, chemin inexploitable : {raw}."); continue; }
                if (GameDetectorSupport.IsTooBroadForGames(root))
                { notes.Add($"Le dossier de jeux {root} est trop large pour y reconnaître des jeux : ignoré."); continue; }
                roots.Add(root);
            }

            // The recorded folders of every other launcher that already lists a
            // game are ignored here, so nothing appears twice.
            var claimed = new List<string>();
            var platformRoots = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // If one launcher fails, the rest still run, but its games are not claimed and may
            // show up here too.
            foreach (var detector in _others ?? Array.Empty<IGameDetector>())
            {
                try
                {
                    foreach (var g in detector.Detect().Games)
                    {
                        var folder = GameDetectorSupport.NormalizeFolder(g.InstallPath);
                        if (folder is null) continue;
                        claimed.Add(folder);

                        // A platform whose games sit together under their own
                        // folder (Steam keeps every game under steamapps) marks
                        // that folder as its game base.
                        var parent = GameDetectorSupport.NormalizeFolder(Path.GetDirectoryName(folder));
                        if (parent is null) continue;
                        // A set, so a game reported twice counts once toward the two-game
                        // threshold.
                        if (!platformRoots.TryGetValue(parent, out var members))
                            platformRoots[parent] = members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        members.Add(folder);
                    }
                }
                catch (Exception)
                {
                    problems.Add($"Les jeux {GameDetectorSupport.LauncherLabel(detector.Launcher)} n'ont pas pu être lus : certains jeux déjà pris en charge ailleurs peuvent apparaître ici.");
                }
            }

            // Such a folder counts as a games folder when it holds two games or
            // more, or when it is named like one.
            foreach (var (parent, members) in platformRoots)
            {
                if (GameDetectorSupport.IsTooBroadForGames(parent)) continue;

                // For example, two claimed games under X\steamapps\common make that folder a root.
                // A single game makes its parent a root only if the folder is named like a games
                // folder.
                if (members.Count >= 2 || GameDetectorSupport.HasGamesFolderName(parent))
                    roots.Add(parent);
            }
            // A configured root and a deduced one may be the same folder, and roots are compared
            // without regard to case.
            roots = roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            GameDetectorSupport.ProgramsOrWarn(_programs, "un jeu installé a pu être manqué.", problems, out var programs);

            var candidates = new List<Candidate>();
            // With no roots, no program can be placed, so the result is empty.
            if (roots.Count > 0)
            {
                foreach (var program in programs)
                {
                    // The parent entry is the same product written twice over,
                    // and a shared component is never a game.
                    if (program.ParentKeyName is not null || program.SystemComponent) continue;
                    if (NotAGameNames.Matches(program.DisplayName, program.KeyName)) continue;

                    // Steam's own games are registered under "Steam App" keys or
                    // uninstall through steam://: they belong to Steam.
                    if (program.KeyName.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase)
                        || (program.UninstallString?.Contains("steam://", StringComparison.OrdinalIgnoreCase) ?? false))
                        continue;

                    var located = Locate(program, roots);

                    if (located is null) continue;
                    // Overlap in either direction drops the candidate. D:\Games\X is dropped when
                    // a launcher claims D:\Games\X\bin, and the reverse is also true.
                    if (claimed.Any(c => GameDetectorSupport.SameFolder(c, located.Path)
                                      || GameDetectorSupport.IsUnder(c, located.Path)
                                      || GameDetectorSupport.IsUnder(located.Path, c)))
                        continue;
                    candidates.Add(located);
                }
            }

            // Two registry keys sharing one enclosing folder would be measured and
            // listed twice, and deleting one would leave the other pointing at
            // what remains. The largest entry is kept and the spares are reported.
            foreach (var group in candidates.GroupBy(c => c.Path, StringComparer.OrdinalIgnoreCase))
            {
                // The largest estimated size wins, with a missing size counting as 0. Ties go to
                // the shorter display name, then to the key name ordinally, so the same entry is
                // kept on every run.
                var ranked = group.OrderByDescending(c => c.Program.EstimatedSizeBytes ?? 0).ThenBy(c => c.Program.DisplayName.Length).ThenBy(c => c.Program.KeyName, StringComparer.Ordinal).ToList();
                var keep = ranked[0];
                foreach (var spare in ranked.Skip(1))
                    notes.Add($"« {spare.Program.DisplayName} » partage le dossier {group.Key} avec « {keep.Program.DisplayName} » : une seule entrée est gardée.");

                var p = keep.Program;
                if (keep.Deduced) notes.Add($"Le dossier de « {p.DisplayName} » est déduit de ses fichiers : {keep.Path}.");

                var stale = GameDetectorSupport.StaleNote(Launcher.Autre, p.DisplayName, keep.Path);
                if (stale is not null) notes.Add(stale);

                // The Id and AppId both come from the registry key name, so two entries with the
                // same key name collide.
                games.Add(new InstalledGame(
                    Id: "autre:" + p.KeyName,
                    Name: p.DisplayName.Trim(),
                    Launcher: Launcher.Autre,
                    InstallPath: keep.Path,
                    SizeBytes: p.EstimatedSizeBytes ?? 0,
                    LastPlayedUtc: null,
                    Source: LastPlayedSource.Inconnu,
                    Uninstall: string.IsNullOrWhiteSpace(p.UninstallString) ? GameDetectorSupport.SettingsFallback() : new UninstallAction("command", p.UninstallString!.Trim()))
                { AppId = p.KeyName });
            }
        }
        catch (Exception)
        {
            // Games added before the failure are kept, and only the remainder is lost.
            problems.Add("Les autres jeux n'ont pas pu être lus en entier.");
        }

        return GameDetectorSupport.Finish(games, problems, notes);
    }

    /// The folder a program's registration names, or the game folder cut from
    /// the location inferred for it.
    private static Candidate? Locate(InstalledProgram p, IReadOnlyList<string> roots)
    {
        // A declared folder precise enough to be a game's is used when it lies
        // under a games folder; otherwise the inferred location is tried.
        var declared = GameDetectorSupport.NormalizeFolder(p.InstallLocation);
        // A precise declared folder outside every root excludes the program, and the inferred
        // location is never tried. A declared folder that is too broad falls through to the
        // inferred one.
        if (declared is not null && !GameDetectorSupport.IsTooBroadForGames(declared))
            return !roots.Any(r => GameDetectorSupport.IsUnder(declared, r))
                ? null : new Candidate(p, declared, false);

        var inferred = GameDetectorSupport.NormalizeFolder(p.InferredLocation);
        if (inferred is null) return null;

        // The deepest root wins, so a root nested inside another still claims
        // its own games: that is what a deliberate setting means.
        foreach (var r in roots.OrderByDescending(r => r.Length))
        {
            if (!GameDetectorSupport.IsUnder(inferred, r)) continue;
            // Only the first segment below the root is kept: with root D:\Games, an inferred
            // D:\Games\Foo\bin yields D:\Games\Foo.
            var rest = inferred[GameDetectorSupport.TrimSeparators(r).Length..].TrimStart('\\');
            return new Candidate(p, Path.Combine(GameDetectorSupport.TrimSeparators(r), rest.Split('\\', StringSplitOptions.RemoveEmptyEntries)[0]), true);
        }
        return null;
    }

    /// <summary>
    /// Deduced is true only when Path was cut from the inferred location.
    /// </summary>
    private sealed record Candidate(InstalledProgram Program, string Path, bool Deduced);
}
