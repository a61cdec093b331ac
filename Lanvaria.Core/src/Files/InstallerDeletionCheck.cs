using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Files;

/// <summary>
/// Contrôle de la suppression des vieux installeurs, à l'aperçu puis juste avant chaque envoi à la
/// corbeille : seul un fichier proposé par la recherche, toujours posé directement dans le dossier
/// Téléchargements de cette recherche, installeur ordinaire de même taille et même date qu'alors,
/// et toujours plus ancien que la durée de cette recherche, peut partir.
/// </summary>
public sealed class InstallerDeletionCheck
{
    public const string NotFromSearch = "N'est pas un installeur proposé par la recherche en cours : laissé de côté.";
    public const string NotInDownloads = "N'est pas directement dans le dossier Téléchargements : laissé en place.";
    public const string NotInstaller = "N'est pas un fichier .exe ou .msi : laissé en place.";
    public const string Changed = "Taille ou date de modification changée depuis la recherche : laissé en place.";
    public const string TooRecent = "Modifié trop récemment pour être un vieil installeur : laissé en place.";
    public const string Unreadable = "Fichier introuvable ou illisible : laissé en place.";

    private readonly string? _folder;
    private readonly int _maxAgeDays;
    private readonly Dictionary<string, FileEntry> _found = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="downloadsFolder">Le dossier Téléchargements de la recherche.</param>
    /// <param name="maxAgeDays">La durée utilisée par la recherche.</param>
    /// <param name="found">Les installeurs qu'elle a trouvés.</param>
    public InstallerDeletionCheck(string downloadsFolder, int maxAgeDays, IEnumerable<FileEntry> found)
    {
        _folder = string.IsNullOrWhiteSpace(downloadsFolder) ? null : Key(downloadsFolder);
        _maxAgeDays = maxAgeDays;
        foreach (var entry in found ?? [])
        {
            // With duplicate paths, the first entry is kept.
            if (!string.IsNullOrWhiteSpace(entry.FullPath))
                _found.TryAdd(Key(entry.FullPath), entry);
        }
    }

    /// <summary>Vrai pour une racine de disque (« C:\ ») : Lanvaria n'y propose rien.</summary>
    public static bool IsDriveRoot(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return false;
        try
        {
            var full = Path.GetFullPath(folder);
            var root = Path.GetPathRoot(full);
            return !string.IsNullOrEmpty(root)
                && string.Equals(Path.TrimEndingDirectorySeparator(full), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>Le chemin figure-t-il parmi les installeurs trouvés ?</summary>
    public bool IsProposed(string path) =>
        !string.IsNullOrWhiteSpace(path) && _found.ContainsKey(Key(path));

    /// <summary>La taille relevée par la recherche, ou null hors résultat.</summary>
    public long? RecordedSize(string path) =>
        !string.IsNullOrWhiteSpace(path) && _found.TryGetValue(Key(path), out var entry) ? entry.LogicalSize : null;

    /// <summary>Le motif du refus, relu sur le disque maintenant ; null si le fichier peut partir.</summary>
    public string? Refusal(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return NotFromSearch;
        var key = Key(path);
        if (!_found.TryGetValue(key, out var entry)) return NotFromSearch;
        if (_folder is null || !string.Equals(Path.GetDirectoryName(key), _folder, StringComparison.OrdinalIgnoreCase))
            return NotInDownloads;
        if (!InstallerFinder.IsInstallerName(Path.GetFileName(key))) return NotInstaller;

        // Size and date are read on one handle, without following links.
        if (FileProbe.ProbeForDelete(key, out var hint, null) is not { } now)
            return hint ?? Unreadable;

        long recorded;
        try { recorded = entry.LastWriteUtc.ToUniversalTime().ToFileTimeUtc(); }
        catch (Exception) { return Changed; }
        if (now.Size != entry.LogicalSize || now.LastWrite != recorded) return Changed;

        // The age limit is the one of the search, not the current setting.
        DateTime written;
        try { written = DateTime.FromFileTimeUtc(now.LastWrite); }
        catch (Exception) { return Changed; }
        return written > DateTime.UtcNow.AddDays(-_maxAgeDays) ? TooRecent : null;
    }

    private static string Key(string path) => DuplicateDeletionCheck.Normalize(path);
}
