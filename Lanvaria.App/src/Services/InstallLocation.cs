using System;
using System.IO;

namespace Lanvaria.App.Services;

/// <summary>
/// Détecte une installation du binaire dans un dossier que l'utilisateur peut
/// modifier, installation où le relèvement administrateur ouvre un risque de
/// substitution. Les dossiers système sont fournis par une fonction injectable
/// pour les tests.
/// </summary>
public static class InstallLocation
{
    /// <summary>
    /// Vrai si le chemin réel du dossier est <c>Program Files</c>,
    /// <c>Program Files (x86)</c> ou <c>Windows</c>, ou se trouve dessous :
    /// chaque racine est comparée sous sa forme en clair et sous sa forme
    /// résolue. Chemin illisible ou échec de lecture de l'environnement → faux.
    /// </summary>
    public static bool IsProtectedFolder(string baseDir, Func<Environment.SpecialFolder, string>? folder = null)
    {
        try
        {
            // By default the real system folders are read. Tests pass their own mapping.
            folder ??= Environment.GetFolderPath;
            string? path = Real(baseDir);
            if (path is null) return false; // chemin illisible → on ne se prononce pas

            var specials = new[]
            {
                Environment.SpecialFolder.ProgramFiles,
                Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.Windows,
            };

            foreach (Environment.SpecialFolder special in specials)
            {
                string root = folder(special);
                // A folder the environment returns empty is skipped rather than compared.
                if (string.IsNullOrWhiteSpace(root)) continue;
                // The install path is resolved, so a root reached through a junction only matches
                // in its resolved form. Both forms are checked.
                foreach (string? candidate in new[] { Lexical(root), Real(root) })
                {
                    // Une racine trop courte (C:\) ne doit pas couvrir tout le volume.
                    if (candidate is not null && candidate.Length > 3 && IsSameOrUnder(path, candidate))
                        return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            // Any failure counts as unprotected, so the banner is shown.
            return false;
        }
    }

    /// <summary>
    /// Message pour la bannière quand le dossier n'est pas protégé, ou
    /// <c>null</c> s'il l'est (rien à signaler).
    /// </summary>
    public static string? RemarkFor(string baseDir, Func<Environment.SpecialFolder, string>? folder = null)
    {
        if (IsProtectedFolder(baseDir, folder)) return null;
        // For a relative or UNC path, Lexical gives null and the raw text, or an empty string, is
        // shown instead.
        string dir = (Lexical(baseDir) ?? baseDir ?? "").TrimEnd('\\');
        return "Lanvaria est dans un dossier que ton compte peut modifier (" + dir +
               "). Pour les actions en mode administrateur, installe-le plutôt dans " +
               "Program Files (voir le README).";
    }

    /// <summary>
    /// Chemin réel résolu (jonctions et liens symboliques suivis), ou
    /// <c>null</c> si la forme en clair est nulle ou si la résolution ne permet
    /// pas de se prononcer.
    /// </summary>
    private static string? Real(string? path)
    {
        string? lexical = Lexical(path);
        if (lexical is null) return null;
        Lanvaria.Core.Common.RealPathResult real = Lanvaria.Core.Common.RealPath.Resolve(lexical);
        if (real.Ok) return Lexical(real.Real);

        // Un composant existant qui n'a pas pu être lu est inconnu, pas absent :
        // on ne se prononce pas, comme sur une lecture impossible. Un composant
        // inexistant (ou un lien cassé), lui, n'empêche pas de se prononcer sur le
        // chemin tel quel.
        if (real.LinkFailure || real.AccessDenied || real.Links.Count > 0) return null;
        return lexical;
    }

    /// <summary>
    /// Chemin absolu en forme canonique en clair (séparateurs normalisés, « . » et
    /// « .. » résolus), sans jonction suivie ni liens symboliques. Chemins
    /// relatifs, partages UNC et formes étendues → <c>null</c>.
    /// </summary>
    private static string? Lexical(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return null;

        // Partages UNC et formes étendues : jamais des emplacements protégés.
        if (path.StartsWith("\\\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal)) return null;

        string full = Path.GetFullPath(path);
        // Racine (« C:\ ») gardée telle quelle ; ailleurs la barre finale est retirée.
        return full.Length <= 3 ? full : full.TrimEnd('\\');
    }

    /// <summary>Vrai si <paramref name="path"/> est <paramref name="root"/> ou un dossier sous lui.</summary>
    private static bool IsSameOrUnder(string path, string root)
        => path.Equals(root, StringComparison.OrdinalIgnoreCase) ||
           path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
}
