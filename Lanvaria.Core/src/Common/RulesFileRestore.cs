using Lanvaria.Core.Caches;

namespace Lanvaria.Core.Common;

/// <summary>
/// Restauration locale d'un fichier de règles par défaut à partir du JSON
/// intégré, lorsque le fichier est absent. Le fichier restauré est ensuite
/// relu par le chargeur.
/// </summary>
internal static class RulesFileRestore
{
    /// <param name="load">Chargement et vérification local du fichier.</param>
    /// <param name="parse">Aperçu structurel du JSON intégré, sans signature locale.</param>
    public static T LoadDefault<T>(
        string rulesDirectory,
        string fileName,
        string fileId,
        Func<string> embeddedJson,
        Func<string, T> load,
        Func<string, T> parse,
        Action? beforeRestore)
    {
        var path = Path.Combine(rulesDirectory, fileName);
        // Un dossier illisible n'est pas traité comme absent : IsPresent lève
        // alors une erreur plutôt que de restaurer à l'aveugle.
        if (!IsPresent(rulesDirectory, fileName, path, fileId))
        {
            // Called only when the file is absent, before anything is written.
            beforeRestore?.Invoke();
            if (!TryRestore(rulesDirectory, path, embeddedJson))
            {
                // Le fichier peut aussi avoir été restauré par un autre processus
                // pendant l'écriture. Sinon, repli en aperçu.
                if (!IsPresent(rulesDirectory, fileName, path, fileId))
                    return parse(embeddedJson());
                return load(path);
            }
        }

        return load(path);
    }

    // IgnoreInaccessible = false : un accès refusé remonte en exception au lieu
    // d'être pris pour une absence.
    private static bool IsPresent(string rulesDirectory, string fileName, string file, string fileId)
    {
        try
        {
            // fileName is matched case-insensitively, and hidden or system files count as present.
            return Directory.EnumerateFiles(rulesDirectory, fileName,
                new EnumerationOptions
                {
                    IgnoreInaccessible = false,
                    AttributesToSkip = FileAttributes.None,
                    MatchCasing = MatchCasing.CaseInsensitive,
                }).Any();
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException or FileNotFoundException) { return false; }
        catch (UnauthorizedAccessException x)
        {
            throw new RuleFormatException(fileId, "fichier",
                $"impossible de lire le dossier de « {file} » ({x.Message})");
        }
        // Autre erreur d'entrée/sortie : le fichier est considéré comme absent.
        catch (IOException) { return false; }
    }

    // Écriture atomique : un arrêt en cours d'écriture ne laisse pas de JSON
    // vide que la prochaine analyse lirait. Le nom temporaire est unique : deux
    // analyses concurrentes ne partagent pas un même fichier d'écriture.
    private static bool TryRestore(string rulesDirectory, string file, Func<string> embeddedJson)
    {
        // The temporary file sits in the same folder, hence on the same volume, so Move is a
        // rename.
        var temporary = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(rulesDirectory);
            File.WriteAllText(temporary, embeddedJson());
            // Without overwrite, Move throws if another process created the file meanwhile; the
            // re-check in LoadDefault then loads that file.
            File.Move(temporary, file);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or NotSupportedException or ArgumentException
                                          or System.Security.SecurityException)
        {
            // Removal is best effort; a leftover .tmp file never matches fileName.
            try { File.Delete(temporary); } catch (Exception) { /* déjà traité ou verrouillé */ }
            return false;
        }
    }
}
