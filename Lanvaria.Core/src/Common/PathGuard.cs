using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvaria.Core.Backup.KnownLocations;

namespace Lanvaria.Core.Common;

/// <summary>Un chemin protégé a reçu une opération de suppression : bug du code appelant.</summary>
public sealed class ProtectedPathException(string path, string reason) : Exception($"{reason} : {path}")
{
    public string Path { get; } = path;
    public string Reason { get; } = reason;
}

/// <summary>
/// Le grand bouclier : réserve des chemins protégés (système et personnel), transverse à toutes les fonctions d'effacement.
/// Dossiers personnels : résolus par l'API Shell (source du réarrangement dossier, racine où redirigee ou non, toutes versions d'OneDrive);
/// Windows et Program Files : résolus par variables d'environnement. Une exception nommée passe par <see cref="MayEmpty"/> (pas par Supprimer une entrée)
/// </summary>
public sealed class PathGuard
{
    // Dossiers Windows vidables quand ils sont le défouloir pur d'une phase du ménage. Les redémarrer est sûr et du ressort du système
    private static readonly string[] WindowsEmptiable = [@"Temp", @"SoftwareDistribution\Download", @"Minidump"];

    /// <summary>
    /// The normalized main folder always comes first, followed by distinct alternates.
    /// </summary>
    private readonly string[] _windowsRoots;
    private readonly string[] _profiles;
    private readonly string[] _programFilesRoots;
    private readonly string[] _known;

    private const string NotOldInstaller = "Seuls les fichiers .exe et .msi placés directement dans Téléchargements peuvent être envoyés à la corbeille par « Vieux installeurs »";

    /// <summary>
    /// Dossiers Téléchargements : seuls les installeurs posés directement dedans peuvent partir en corbeille.
    /// Vide si le contexte de test ne les fournit pas : l'envoi est alors refusé partout par précaution
    /// </summary>
    private readonly string[] _downloads;

    public PathGuard(GuardContext ctx)
    {
        // Require throws when the main folder is blank or not drive-absolute, so the "" fallback
        // in BuildContext stops construction here.
        _windowsRoots = WithAlternates(Require(ctx.WindowsDir, nameof(ctx.WindowsDir)), ctx.AlternateWindowsDirs);
        _profiles = WithAlternates(Require(ctx.UserProfile, nameof(ctx.UserProfile)), ctx.AlternateUserProfiles);
        _programFilesRoots = WithAlternates(Require(ctx.ProgramFiles, nameof(ctx.ProgramFiles)), ctx.AlternateProgramFiles);
        // Normalize returns null for relative or invalid entries, and OfType drops them instead of
        // throwing.
        _known = ctx.KnownFolders.Select(Normalize).OfType<string>().Select(p => p!).ToArray();
        // Length > 3 already rejects "C:\", and the split requires at least one folder after the
        // drive. "C:\Users\x\Downloads" passes.
        _downloads = ctx.DownloadsDirs
            .Select(Normalize).OfType<string>().Select(p => p!)
            // Un dossier de moins de quatre lettres, lecteur compris (C:\, D:\) : refusé, l'envoi en corbeille ne le touchera jamais.
            .Where(p => p.Length > 3 && p[3..].Split('\\', StringSplitOptions.RemoveEmptyEntries).Length >= 1)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Alias du primaire, dédoublonnés : un chemin alterné identique au principal n'est pas compté deux fois.</summary>
    private static string[] WithAlternates(string main, IReadOnlyList<string> alternates) =>
        new[] { main }.Concat((alternates ?? [])
            .Select(Normalize).OfType<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>Bouclier de l'opérateur réel.</summary>
    public static PathGuard ForCurrentUser() => new(CurrentUserContext());

    /// <summary>Faits réels de l'opérateur courant. Cœur du bouclier en permission d'utilisateur.</summary>
    public static GuardContext CurrentUserContext() => BuildContext(
        f => Environment.GetFolderPath(f),
        Backup.KnownLocations.KnownFolderPaths.Downloads,
        Backup.KnownLocations.KnownFolderPaths.SavedGames,
        Environment.GetEnvironmentVariable);

    /// <summary>
    /// Montage du contexte depuis ses sources, injectables pour les tests.
    /// </summary>
    /// <param name="realPath">
    /// Résolution des jonctions. Un dossier accessible par un chemin parallèle (ex. `C:\Users\Public\Documents`)
    /// passerait hors bouclier : sa cible réelle est ajoutée à côté du chemin d'origine.
    /// </param>
    internal static GuardContext BuildContext(
        Func<Environment.SpecialFolder, string> folder,
        Func<string, string> downloads,
        Func<string, string> savedGames,
        Func<string, string?> environmentVariable,
        Func<string, string?>? realPath = null)
    {
        // Chemins de même sens : seule une cible réelle différente du chemin normalisé est ajoutée
        realPath ??= p => RealPath.TryResolve(p, out var resolved) ? resolved : null;

        // This yields only resolved targets that differ from the normalized input. Callers
        // concatenate the originals themselves. A relative input adds nothing.
        IEnumerable<string> Expand(IEnumerable<string> paths) => paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .SelectMany(p =>
            {
                string? real;
                try { real = realPath(p); } catch { real = null; } // un chemin illisible ne doit pas défaire le bouclier
                return real == null || Normalize(p) is not { } mine || real.Equals(mine, StringComparison.OrdinalIgnoreCase)
                    ? []
                    : new[] { real };
            });

        // A missing profile becomes "" so the checks below skip the Downloads and Saved Games
        // lookups.
        string home = folder(Environment.SpecialFolder.UserProfile) ?? "";
        var known = new List<string>
        {
            folder(Environment.SpecialFolder.MyDocuments),
            folder(Environment.SpecialFolder.DesktopDirectory),
            folder(Environment.SpecialFolder.MyPictures),
            folder(Environment.SpecialFolder.MyMusic),
            folder(Environment.SpecialFolder.MyVideos),
            folder(Environment.SpecialFolder.CommonDocuments),
            folder(Environment.SpecialFolder.CommonDesktopDirectory),
            folder(Environment.SpecialFolder.CommonPictures),
            folder(Environment.SpecialFolder.CommonMusic),
            folder(Environment.SpecialFolder.CommonVideos),
        };
        // Téléchargements et Jeux enregistrés : lus depuis l'API Shell (Backup/KnownLocations) car Environment ne les connait pas
        // Downloads n'est pas une racine mais le seul dossier où un .exe ou un .msi est un vieux installeur : il autorise l'envoi en corbeille
        string? downloadsPath = null;
        // Without a profile there is no Downloads folder, so DownloadsDirs stays empty and
        // recycling is refused everywhere.
        if (!string.IsNullOrWhiteSpace(home))
        {
            downloadsPath = downloads(home);
            known.Add(downloadsPath);
            known.Add(savedGames(home));
        }
        // Racines synchronisées dans le nuage (OneDrive perso/pro/SharePoint) : leurs dossiers personnels sont déjà protégés via l'Environment,
        // mais la racine nommée en variable d'environnement n'est pas une source constante de données : elle rejoint les dossiers repérés
        foreach (var oneDrive in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string? value = environmentVariable(oneDrive);
            if (!string.IsNullOrWhiteSpace(value))
                known.Add(value);
        }

        // Special folders that do not exist come back blank and are removed here.
        known = known.Where(k => !string.IsNullOrWhiteSpace(k)).ToList();

        // A blank Windows or Program Files folder makes the PathGuard constructor throw. A blank
        // x86 folder is only an alternate and is dropped.
        string windowsDir = folder(Environment.SpecialFolder.Windows) ?? "";
        string programFiles = folder(Environment.SpecialFolder.ProgramFiles) ?? "";
        string programFilesX86 = folder(Environment.SpecialFolder.ProgramFilesX86) ?? "";

        return new GuardContext(
            WindowsDir: windowsDir,
            UserProfile: home,
            ProgramFiles: programFiles,
            KnownFolders: known.Concat(Expand(known)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            AlternateWindowsDirs = Expand([windowsDir]).ToList(),
            AlternateUserProfiles = Expand([home]).ToList(),
            // Program Files (x86) compte comme une racine Program Files, avec les cibles réelles des deux
            AlternateProgramFiles = new[] { programFilesX86 }.Where(p => !string.IsNullOrWhiteSpace(p))
                .Concat(Expand(new[] { programFiles, programFilesX86 })).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            DownloadsDirs = string.IsNullOrWhiteSpace(downloadsPath) ? [] :
                new[] { downloadsPath }.Concat(Expand([downloadsPath!])).Distinct(StringComparer.OrdinalIgnoreCase).ToList()
        };
    }

    /// <summary>
    /// Protégé ? Réponse absolue, jamais "selon le moteur".
    /// </summary>
    public bool IsProtected(string? path, out string reason)
    {
        // This runs on the raw string, before Normalize rewrites it, so the name is judged as the
        // caller wrote it.
        if (!string.IsNullOrWhiteSpace(path) && IsAmbiguous(path!))
        {
            reason = "Chemin ambigu (nom court ou flux)";
            return true;
        }
        string? p = Normalize(path);
        if (p is null) { reason = "Chemin relatif ou invalide"; return true; }
        // After Normalize, a length of 3 can only be "X:\".
        if (p.Length == 3) { reason = "Racine de disque"; return true; }
        // un dépôt Git de travail n'est jamais une cible de ménage
        if (p.Split('\\').Any(s => s.Equals(".git", StringComparison.OrdinalIgnoreCase)))
        { reason = "Dépôt Git"; return true; }

        // Windows roots are checked first, so an emptiable subpath returns unprotected before any
        // known-folder check runs.
        foreach (string w in _windowsRoots)
        {
            if (IsSameOrUnder(p, w))
            {
                // le contenu des dossiers de défouloir n'est pas protégé
                foreach (string rel in WindowsEmptiable)
                    if (IsUnder(p, w + "\\" + rel)) { reason = ""; return false; }
                reason = "Dossier système Windows";
                return true;
            }
        }
        if (_programFilesRoots.Any(pf => IsSameOrUnder(p, pf + "\\WindowsApps")))
        { reason = "Applications Windows protégées"; return true; }
        foreach (string k in _known)
        {
            // The first matching known folder gives its name to the reason.
            if (IsSameOrUnder(p, k)) { reason = "Dossier personnel (" + Last(k) + ")"; return true; }
        }

        // un chemin qui en CONTIENT un autre ne doit pas passer faute d'être le chemin lui-même
        if (_windowsRoots.Any(w => IsSameOrUnder(w, p))) { reason = "Contient le dossier système Windows"; return true; }
        // This covers the profile itself and its ancestors only. A file inside the profile but
        // outside every known folder is not caught here.
        if (_profiles.Any(pr => IsSameOrUnder(pr, p))) { reason = "Dossier personnel"; return true; }
        foreach (string k in _known)
        {
            if (IsSameOrUnder(k, p)) { reason = "Contient un dossier personnel (" + Last(k) + ")"; return true; }
        }
        if (_programFilesRoots.Any(pf => IsSameOrUnder(pf + "\\WindowsApps", p)))
        { reason = "Contient des applications Windows protégées"; return true; }

        reason = "";
        return false;
    }

    /// <summary>
    /// Autorisation d'EMPTIER (et non d'effacer) un chemin que le bouclier protège : les dossiers de défouloir Windows
    /// (Temp, SoftwareDistribution\Download, Minidump) que la phase de fichiers temporaires vide pour de vrai. N'est permis que pour ces dossiers
    /// exacts, et jamais pour un chemin ambigu (nom court, flux) : un nom 8.3 peut y échapper.
    /// </summary>
    public bool MayEmpty(string? path, out string reason)
    {
        // An unprotected path is allowed with IsProtected's empty reason.
        if (!IsProtected(path, out reason)) return true;
        // The reason from IsProtected is kept when refusing.
        if (IsAmbiguous(path ?? "")) return false;
        string? p = Normalize(path);
        // Only the exact folder is accepted, for example "C:\Windows\Temp". Its contents are
        // already unprotected.
        if (p is not null && _windowsRoots.Any(w =>
            WindowsEmptiable.Any(rel => p.Equals(w + "\\" + rel, StringComparison.OrdinalIgnoreCase))))
        { reason = ""; return true; }
        return false;
    }

    /// <summary>
    /// Envoi en corbeille des vieux installeurs .exe/.msi, et UNIQUEMENT de ceux posés directement dans un dossier
    /// Téléchargements, jamais dans un de ses sous-dossiers ni ailleurs.
    /// On réutilise ICI le bouclier déjà durci (nom 8.3, flux, dépôt Git, racine) au lieu d'en bâtir un second :
    /// point de réparation unique, et chaque correction faite ailleurs vaut aussi ici.
    /// </summary>
    public bool MayRecycleOldInstaller(string? path, out string reason)
    {
        // This is set first so that every early refusal carries it.
        reason = NotOldInstaller;
        if (_downloads.Length == 0 || string.IsNullOrWhiteSpace(path) || IsAmbiguous(path!)) return false;
        string? p = Normalize(path);
        if (p is null) return false;
        string name = Path.GetFileName(p);
        string ext = Path.GetExtension(p);
        // ".exe" tout seul fait quatre caractères : il faut un nom avant l'extension
        if (name.Length <= 4 ||
            (!ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".msi", StringComparison.OrdinalIgnoreCase)))
            return false;

        string? parent = Path.GetDirectoryName(p);
        // The parent must equal a Downloads folder. "...\Downloads\setup.exe" passes, but
        // "...\Downloads\sub\setup.exe" does not.
        if (_downloads.FirstOrDefault(d => string.Equals(parent, d, StringComparison.OrdinalIgnoreCase)) is null) return false;

        // Le reste du bouclier s'applique toujours, Téléchargements excepté
        if (IsProtectedExcept(p, _downloads, out string refusal))
        { reason = "Chemin protégé : " + refusal; return false; }
        reason = "";
        return true;
    }

    /// <summary>
    /// Même verdict qu'<see cref="IsProtected"/>, les dossiers de <paramref name="skipKnown"/> non compris :
    /// c'est la seule voie par laquelle Téléchargements devient acceptable sans que le bouton de l'opérateur ne laisse le bouclier que sur le papier.
    /// </summary>
    private bool IsProtectedExcept(string p, System.Collections.Generic.IReadOnlyCollection<string> skipKnown, out string reason)
    {
        // The caller has already rejected ambiguous and unnormalized input, so p is assumed
        // normalized.
        if (p.Length == 3) { reason = "Racine de disque"; return true; }
        if (p.Split('\\').Any(s => s.Equals(".git", StringComparison.OrdinalIgnoreCase))) { reason = "Dépôt Git"; return true; }

        // There is no emptiable exception here, unlike IsProtected.
        if (_windowsRoots.Any(w => IsSameOrUnder(p, w))) { reason = "Dossier système Windows"; return true; }
        if (_programFilesRoots.Any(pf => IsSameOrUnder(p, pf + "\\WindowsApps"))) { reason = "Applications Windows protégées"; return true; }
        foreach (string k in _known)
        {
            // Matching is by exact string. Both lists are normalized the same way, so a Downloads
            // entry lines up with its known-folder copy.
            if (skipKnown.Contains(k, StringComparer.OrdinalIgnoreCase)) continue;
            if (IsSameOrUnder(p, k)) { reason = "Dossier personnel (" + Last(k) + ")"; return true; }
        }

        if (_windowsRoots.Any(w => IsSameOrUnder(w, p))) { reason = "Contient le dossier système Windows"; return true; }
        if (_profiles.Any(pr => IsSameOrUnder(pr, p))) { reason = "Dossier personnel"; return true; }
        foreach (string k in _known)
        {
            if (IsSameOrUnder(k, p)) { reason = "Contient un dossier personnel (" + Last(k) + ")"; return true; }
        }
        if (_programFilesRoots.Any(pf => IsSameOrUnder(pf + "\\WindowsApps", p)))
        { reason = "Contient des applications Windows protégées"; return true; }

        reason = "";
        return false;
    }

    /// <summary>Lève <see cref="ProtectedPathException"/> si le chemin est protégé.</summary>
    public void EnsureDeletable(string path)
    {
        // MayEmpty is not consulted, so an exact emptiable folder still throws here.
        if (IsProtected(path, out string reason)) throw new ProtectedPathException(path, reason);
    }

    private static string Require(string path, string name) =>
        Normalize(path) ?? throw new ArgumentException("Chemin absolu avec lecteur requis.", name);

    /// <summary>Nom 8.3 (ALLUSE~1) ou flux alternatif (::$DATA) : protégés dans le doute.</summary>
    private static bool IsAmbiguous(string raw)
    {
        // un chemin absolu a UN seul ':' (la lettre de lecteur) : tout autre est un flux :$DATA
        if (raw.IndexOf(':', System.Math.Min(2, raw.Length)) >= 0) return true;

        // Both separators are split because GetFullPath accepts either.
        foreach (string segment in raw.Split('\\', '/'))
        {
            if (segment == "." || segment == "..") continue; // navigation, pas un nom : Normalize les résout
            // "C:\dir." and "C:\dir " are treated as ambiguous.
            if (segment.EndsWith('.') || segment.EndsWith(' ')) return true;
            // A tilde followed by a digit matches, so "PROGRA~1" is caught. "a~b" and a trailing
            // "~" are not.
            for (int i = segment.IndexOf('~'); i >= 0 && i + 1 < segment.Length; i = segment.IndexOf('~', i + 1))
                if (char.IsAsciiDigit(segment[i + 1])) return true;
        }
        return false;
    }

    /// <summary>Dernier segment du chemin, "C:" pour une racine de lecteur.</summary>
    private static string Last(string p) => p.Length == 3 && p[1] == ':' ? p[..2] : p[(p.LastIndexOf('\\') + 1)..];

    /// <summary>Chemin absolu complet sans barre finale, ou null s'il est relatif ou invalide.</summary>
    private static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Absolu exige LETTRE de lecteur, pas seulement deux caractères au-début : Path.GetFullPath reconnaît aussi
        // "all\x.dll" en chemin relatif et le transforme en "C:\all\x.dll", qu'on accepterait alors de supprimer.
        if (path!.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/')) return null;
        string full;
        try { full = Path.GetFullPath(path); }
        catch { return null; } // le bouclier REFUSE un chemin illisible, ne plante pas
        // defend du seul "X:" : "CON.txt" ou "C:NUL" se defusent en chemins relatifs sur le lecteur courant et passent pour relatifs
        if (full.Length < 3 || full[1] != ':') return null;
        // "C:\Windows\" and "C:\Windows" compare equal. The root keeps its backslash so length 3
        // still identifies it.
        return full.Length > 3 ? full.TrimEnd('\\') : full; // conserve "C:\" (racine, refusee)
    }

    /// <summary>Sous-dossier strict : path strictement dedans, pas folder lui-meme.</summary>
    private static bool IsUnder(string path, string folder)
    {
        // An empty folder never contains anything.
        if (folder.Length == 0 || !path.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return false;
        // A trailing backslash occurs only on a root, so anything longer is under it. Otherwise a
        // separator must follow, so "C:\Windows2" is not under "C:\Windows".
        return folder[^1] == '\\' ? path.Length > folder.Length : path.Length > folder.Length + 1 && path[folder.Length] == '\\';
    }

    private static bool IsSameOrUnder(string path, string folder) =>
        path.Equals(folder, StringComparison.OrdinalIgnoreCase) || IsUnder(path, folder);
}
