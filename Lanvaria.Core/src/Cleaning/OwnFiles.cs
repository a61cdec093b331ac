using System;
using Microsoft.Win32.SafeHandles;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Suppression des fichiers propres à Lanvaria via handle (F5.5 c.7, c.1:iii) :
/// le type est vérifié sur le handle ouvert, sans re-résolution du chemin.
/// </summary>
public static class OwnFiles
{
    public static bool TryDeleteFile(string path)
    {
        try
        {
            using var h = HandleFs.OpenForDelete(path);
            // A directory is refused, so this never removes one; any failure, including a missing
            // path, returns false.
            if (HandleFs.GetTag(h).IsDirectory) return false;
            HandleFs.MarkForDelete(h);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static bool TryDeleteEmptyDirectory(string path)
    {
        try
        {
            using var h = HandleFs.OpenDirectory(path, forDelete: true);
            // A file is refused; a non-empty directory fails at MarkForDelete, so only empty ones
            // are removed.
            if (!HandleFs.GetTag(h).IsDirectory) return false;
            HandleFs.MarkForDelete(h);
            return true;
        }
        catch (Exception) { return false; }
    }
}
