using System.IO;

namespace Lanvaria.Core.Software;

public sealed record LeftoverRoot(string Path, string Location);

/// <summary>
/// « --demo-leftovers &lt;dossier&gt; » dirige la détection des restes vers UN arbre de démonstration précis
/// au lieu des vrais AppData de l'utilisateur. Le dossier doit se trouver sous le dossier temporaire,
/// dans un dossier lanvaria-demo-…, et ni ses composants ni ses racines ne peuvent être un lien ou une
/// jonction.
/// </summary>
public sealed class LeftoverDemo
{
    public const string Switch = "--demo-leftovers";

    private LeftoverDemo(string directory)
    {
        Directory = directory;
        // Location is the label FolderLocations classifies, not the subfolder name: the Local
        // subfolder is labelled LocalAppData, and AppDataRoots filters on these labels.
        Roots = new[]
        {
            new LeftoverRoot(Path.Combine(directory, "ProgramFiles"), "ProgramFiles"),
            new LeftoverRoot(Path.Combine(directory, "ProgramData"), "ProgramData"),
            new LeftoverRoot(Path.Combine(directory, "Local"), "LocalAppData"),
            new LeftoverRoot(Path.Combine(directory, "Roaming"), "RoamingAppData"),
            new LeftoverRoot(Path.Combine(directory, "LocalLow"), "LocalLowAppData"),
        };
    }

    public string Directory { get; }

    public IReadOnlyList<LeftoverRoot> Roots { get; }

    /// <summary>
    /// Les racines que <see cref="FolderLocations"/> classe parmi les AppData.
    /// </summary>
    public IReadOnlyList<LeftoverRoot> AppDataRoots =>
        Roots.Where(r => FolderLocations.IsAppData(r.Location)).ToList();

    public static bool TryCreate(string directory, string localAppData, out LeftoverDemo? demo,
        out string? error)
    {
        demo = null;
        error = null;

        var root = LeftoverDeletionCheck.Clean(directory);
        var localRoot = LeftoverDeletionCheck.Clean(localAppData);
        // If Clean yields null for either path, the switch is refused before any prefix test.
        if (root is null || localRoot is null)
        {
            error = $"{Switch} attend un chemin absolu vers un dossier lanvaria-demo-… de ton " +
                    "dossier temporaire.";
            return false;
        }

        // The trailing backslash makes the test match whole components: with Local at
        // C:\U\AppData\Local, the path C:\U\AppData\Local\Temp2\x fails.
        var temp = Path.Combine(localRoot, "Temp") + '\\';
        // Only the first component below Temp must carry the prefix, so Temp\lanvaria-demo-1\a\b
        // passes. Temp itself leaves an empty first component and is refused.
        if (!root.StartsWith(temp, StringComparison.OrdinalIgnoreCase) ||
            !root[temp.Length..].Split('\\')[0].StartsWith("lanvaria-demo-",
                StringComparison.OrdinalIgnoreCase))
        {
            error = $"{Switch} refusé : « {directory} » n'est pas sous {temp}lanvaria-demo-…, " +
                    "crée l'arbre de démonstration là, puis relance Lanvaria.";
            return false;
        }

        // Le chemin se choisit dans la ligne de commande : un composant-lien sous Temp pourrait mener
        // ailleurs que dans l'arbre de démonstration. Un composant absent (dossier pas encore créé)
        // arrête la vérification.
        var prefix = temp.TrimEnd('\\');
        foreach (var part in root[temp.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            // Growing the prefix one component at a time checks every intermediate folder, not
            // just the last one.
            prefix = Path.Combine(prefix, part);
            FileAttributes attributes;
            try { attributes = File.GetAttributes(prefix); } catch (Exception) { break; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                error = $"{Switch} refusé : « {prefix} » est un lien ou une jonction, crée un vrai " +
                        "dossier lanvaria-demo-…, puis relance Lanvaria.";
                return false;
            }
        }

        var tree = new LeftoverDemo(root);
        foreach (var entry in tree.Roots)
        {
            FileAttributes attributes;
            // Each root is checked on its own, so a missing root is skipped with continue rather
            // than ending the loop.
            try { attributes = File.GetAttributes(entry.Path); } catch (Exception) { continue; }
            if ((attributes & FileAttributes.ReparsePoint) != 0)
            {
                error = $"{Switch} refusé : « {entry.Path} » est un lien ou une jonction, crée un " +
                        "vrai dossier lanvaria-demo-…, puis relance Lanvaria.";
                return false;
            }
        }

        demo = tree;
        return true;
    }

    /// <summary>
    /// L'argument de <see cref="Switch"/>, null s'il est absent. Un switch sans argument rend "" pour
    /// qu'on le refuse expressément.
    /// </summary>
    public static string? DirectoryFrom(IReadOnlyList<string> args)
    {
        // The first match wins, compared case-insensitively, and the following argument is
        // returned unchecked.
        for (var i = 0; i < args.Count; i++)
            if (string.Equals(args[i], Switch, StringComparison.OrdinalIgnoreCase))
                return i + 1 < args.Count ? args[i + 1] : "";
        return null;
    }
}
