using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvaria.Core.Files;

/// <summary>
/// Périmètre de la détection d'archives : décide quels dossiers en sont exclus (dossiers système, dossiers
/// d'outils et de jeux, données d'application des profils, racines supplémentaires déclarées).
/// </summary>
public sealed record ArchiveScope(IReadOnlyList<string>? ExtraExcludedRoots = null)
{
    /// <summary>Exclus lorsqu'ils sont le premier composant d'un chemin (après le lecteur).</summary>
    private static readonly HashSet<string> RootExcluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "$Recycle.Bin", "System Volume Information",
    };

    /// <summary>Exclus lorsqu'ils apparaissent à N'IMPORTE QUEL composant d'un chemin.</summary>
    private static readonly HashSet<string> AnywhereExcluded = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", ".nuget", ".gradle", ".m2", "site-packages", "steamapps", "Epic Games", "Riot Games",
    };

    /// <summary>Périmètre de l'utilisateur courant, avec d'éventuelles racines exclues en plus.</summary>
    public static ArchiveScope ForCurrentUser(IReadOnlyList<string>? extraExcludedRoots = null)
        => new(extraExcludedRoots);

    /// <summary>Segments d'un chemin (séparateurs « \ » et « / »), composant de lecteur en tête retiré.</summary>
    internal static string[] Segments(string path)
    {
        // Null counts as empty, and repeated separators leave no empty components: "C:\\Users//x"
        // gives Users, x.
        var segments = (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Only a first component ending in ':' is dropped, so "D:\Windows" and "\Windows" both
        // start at Windows.
        return segments.Length > 0 && segments[0].EndsWith(':') ? segments[1..] : segments;
    }

    /// <summary>Vrai si <paramref name="folder"/> tombe hors du périmètre.</summary>
    public bool IsExcluded(string folder)
    {
        string[] f = Segments(folder);
        // A bare drive root or an empty path has no components and is never excluded.
        if (f.Length == 0) return false;
        string source = f[0];

        // Dossiers système à la racine.
        if (RootExcluded.Contains(source))
            return true;
        // Données d'application d'un profil : « Users\<profil>\AppData ».
        if (f.Length >= 3 && source.Equals("Users", StringComparison.OrdinalIgnoreCase) &&
            f[2].Equals("AppData", StringComparison.OrdinalIgnoreCase))
            return true;
        if (f.Any(s => AnywhereExcluded.Contains(s)))
            return true;
        if (ExtraExcludedRoots is null)
            return false;

        // Racines déclarées : un dossier est exclu s'il se trouve sous l'une d'elles (préfixe de composants,
        // même lecteur si la racine en précise un).
        foreach (string root in ExtraExcludedRoots)
        {
            string[] r = Segments(root);
            // A root with no components, such as "E:\", is skipped rather than covering the whole
            // drive; a root deeper than the folder cannot contain it.
            if (r.Length == 0 || r.Length > f.Length) continue;
            string drive = DriveOf(root);
            // The drive is compared only when the root names one; a folder without a drive letter
            // then never matches that root.
            if (drive.Length > 0 && !drive.Equals(DriveOf(folder), StringComparison.OrdinalIgnoreCase)) continue;
            bool covered = true;
            // Whole components are compared: D:\Games covers D:\Games\Old but not D:\GamesOld.
            for (int i = 0; i < r.Length && covered; i++)
                covered = r[i].Equals(f[i], StringComparison.OrdinalIgnoreCase);
            if (covered) return true;
        }
        return false;
    }

    /// <summary>Lettre de lecteur d'un chemin (« d:/x » → « d: »), chaîne vide si absente.</summary>
    private static string DriveOf(string path)
    {
        // Leading separators are ignored, so "/d:/x" also yields "d:".
        string bare = (path ?? "").TrimStart('\\', '/');
        return bare.Length >= 2 && bare[1] == ':' ? bare[..2] : "";
    }
}
