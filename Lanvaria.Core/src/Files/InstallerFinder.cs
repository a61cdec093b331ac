using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Files;

/// <summary>
/// Les vieux installeurs du dossier Téléchargements : fichiers .exe et .msi posés directement dans
/// le dossier (jamais dans un sous-dossier), plus anciens que la durée choisie.
/// </summary>
public static class InstallerFinder
{
    /// <summary>Extensions reconnues comme installeurs.</summary>
    internal static bool IsInstallerName(string name)
    {
        var ext = Path.GetExtension(name);
        // ".exe" alone is four characters: a name is needed before the extension, as for the guard.
        return name.Length > 4
            && (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) || ext.Equals(".msi", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Les installeurs de <paramref name="downloads"/> dont la dernière écriture date d'au moins
    /// <paramref name="maxAgeDays"/> jours avant <paramref name="nowUtc"/>.
    /// </summary>
    public static IEnumerable<FileEntry> Find(string downloads, int maxAgeDays, DateTime nowUtc)
    {
        var cutoff = nowUtc.AddDays(-maxAgeDays);
        // Only the folder itself is listed. Links are skipped: what they point to is not in
        // Downloads.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };
        foreach (var file in new DirectoryInfo(downloads).EnumerateFiles("*", options))
        {
            if (!IsInstallerName(file.Name))
                continue;

            var written = file.LastWriteTimeUtc;
            if (written > cutoff)
                continue;

            var length = file.Length;
            yield return new FileEntry(file.FullName, length, SizeOnDisk.Get(file.FullName, length, file.Attributes), written);
        }
    }
}
