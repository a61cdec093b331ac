using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvaria.Core.Software;

/// <summary>
/// Mise en forme des dossiers d'installation déclarés (registre, Store, launchers) : un chemin
/// complet, sans guillemets ni séparateur final, ou rien.
/// </summary>
public static class LocationText
{
    /// <summary>
    /// Folders too wide to stand for one program: a drive root, the Windows and Program Files
    /// folders, ProgramData, the user profile and its AppData roots.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Broad = new(() =>
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var paths = new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments,
            }
            .Select(Environment.GetFolderPath)
            .Append(string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "AppData"))
            .Append(string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "AppData", "LocalLow"))
            .Append(string.IsNullOrEmpty(profile) ? "" : Path.GetDirectoryName(profile) ?? "");
        return new HashSet<string>(
            paths.Where(p => p.Length > 0).Select(Path.TrimEndingDirectorySeparator),
            StringComparer.OrdinalIgnoreCase);
    });

    /// <summary>
    /// Le dossier sous forme complète (variables développées, guillemets et séparateur final
    /// retirés), ou <c>null</c> s'il est vide, relatif ou illisible.
    /// </summary>
    public static string? CleanFolder(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        var text = Environment.ExpandEnvironmentVariables(raw.Trim().Trim('"').Trim()).Replace('/', '\\');
        // A relative path would otherwise be resolved against the current directory.
        if (text.Length == 0 || !Path.IsPathFullyQualified(text))
        {
            return null;
        }

        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(text));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Le dossier nettoyé s'il peut désigner l'installation d'un seul programme ; <c>null</c> s'il est
    /// inexploitable ou trop large (racine d'un disque, Program Files, profil utilisateur…).
    /// </summary>
    public static string? Accepted(string? raw)
    {
        var clean = CleanFolder(raw);
        if (clean is null)
        {
            return null;
        }

        var root = Path.GetPathRoot(clean);
        var isRoot = root is not null && string.Equals(Path.TrimEndingDirectorySeparator(root), clean, StringComparison.OrdinalIgnoreCase);
        return isRoot || Broad.Value.Contains(clean) ? null : clean;
    }
}
