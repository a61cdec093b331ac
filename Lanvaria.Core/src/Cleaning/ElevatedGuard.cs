using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Gardes de confinement du mode admin (R5, F5.1 / F5.3). Supprimer un profil
/// neutraliserait les gardes de toutes les autres sections : les racines
/// protégées sont donc extraites du registre machine et complétées par
/// l'énumération du dossier des utilisateurs.
/// </summary>
public static class ElevatedGuard
{
    public const string ProfilesUnavailable =
        "Impossible d'établir la liste des profils à protéger.";

    /// <summary>
    /// Profile roots join KnownFolders only if they are plain absolute paths, and duplicates are
    /// dropped ignoring case, so rebuilding from an already extended context does not grow the
    /// list.
    /// </summary>
    public static GuardContext BuildContext(GuardContext current,
        IEnumerable<string> profileRoots) => current with
    {
        KnownFolders = current.KnownFolders
            .Concat(profileRoots.Where(ElevatedRequest.IsPlainAbsolute))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
        // Aucun dossier de téléchargements autorisé en mode admin.
        DownloadsDirs = [],
    };

    /// <summary>
    /// Racines des profils enregistrés dans la ProfileList, complétées par les
    /// sous-dossiers du dossier parent du profil courant. L'appel n'échoue que
    /// si aucune des deux sources n'est lisible; une sous-clé illisible isolée
    /// est ignorée.
    /// </summary>
    public static IReadOnlyList<string> MachineProfileRoots(GuardContext current) =>
        MachineProfileRoots(RegistryProfiles, () => UsersChildren(current));

    public static IReadOnlyList<string> MachineProfileRoots(
        Func<IEnumerable<string>> registry, Func<IEnumerable<string>> users)
    {
        // ok becomes true if at least one source returns without throwing; an empty but readable
        // source still counts as success.
        var roots = new List<string>();
        var ok = false;
        try { roots.AddRange(registry()); ok = true; } catch (Exception) { }
        try { roots.AddRange(users()); ok = true; } catch (Exception) { }
        if (!ok)
            throw new InvalidOperationException(ProfilesUnavailable);
        return roots.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static IEnumerable<string> RegistryProfiles()
    {
        // A missing ProfileList key throws so this source counts as failed instead of yielding an
        // empty list.
        using var list = Registry.LocalMachine
            .OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")
            ?? throw new IOException("ProfileList illisible.");
        var roots = new List<string>();
        foreach (var sid in list.GetSubKeyNames())
        {
            try
            {
                using var sub = list.OpenSubKey(sid);
                // Environment variables in the stored value are expanded and the trailing
                // backslash is trimmed, matching the form the directory enumeration returns so
                // Distinct can merge them.
                if (sub?.GetValue("ProfileImagePath") is string p && !string.IsNullOrWhiteSpace(p))
                    roots.Add(Environment.ExpandEnvironmentVariables(p).TrimEnd('\\'));
            }
            catch (Exception) { }
        }
        return roots;
    }

    private static IEnumerable<string> UsersChildren(GuardContext current)
    {
        // The trim comes first: GetDirectoryName of "C:\Users\a\" returns "C:\Users\a" itself, not
        // its parent "C:\Users".
        var users = Path.GetDirectoryName(Path.GetFullPath(current.UserProfile).TrimEnd('\\'))
            ?? throw new IOException("Dossier des utilisateurs introuvable.");
        // Hidden and system profile folders are kept, an inaccessible entry throws and fails this
        // source, and ToList forces that failure inside the caller's try.
        return Directory.EnumerateDirectories(users, "*", new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.None,
            IgnoreInaccessible = false,
            RecurseSubdirectories = false,
        }).ToList();
    }
}

/// <summary>Sonde "fichier utilisé" par une ouverture pour suppression.</summary>
internal static class FileInUse
{
    public static void ThrowIfInUse(string path)
    {
        // Any open failure propagates, including a missing file or denied access, not only a
        // sharing conflict.
        using var h = HandleFs.OpenForDelete(path);
    }

    public static bool IsInUse(string path)
    {
        // Every exception reports true, so a missing path also reads as in use.
        try { ThrowIfInUse(path); return false; }
        catch (Exception) { return true; }
    }
}
