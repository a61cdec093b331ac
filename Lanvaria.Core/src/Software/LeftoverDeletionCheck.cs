using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvaria.Core.Software;

/// <summary>
/// La validation finale d'une entrée des fantômes, juste avant la corbeille : le chemin doit être un
/// dossier de premier niveau d'une des racines AppData connues, et toujours exister comme tel — pas un
/// fichier, pas un lien, pas un point d'ancrage.
/// </summary>
public sealed class LeftoverDeletionCheck
{
    public const string Vanished = "Ce dossier n'existe plus : rien à supprimer.";
    public const string NotDirect = "N'est pas un dossier de premier niveau de AppData : Lanvaria ne le supprime pas.";
    public const string NotDirectory = "N'est plus un dossier : laissé en place.";
    public const string BecameLink = "Ce dossier est devenu un lien ou une jonction : laissé en place.";
    public const string Invalid = "Chemin invalide : laissé en place.";
    public const string SystemFolder = "Dossier système ou partagé : il n'est jamais supprimé par Lanvaria.";

    private readonly IReadOnlyList<LeftoverRoot> _roots;
    private readonly OrphanRules _rules;
    private readonly NameMatcher _names;
    private readonly Func<string, FileAttributes?> _attributes;

    public LeftoverDeletionCheck(IReadOnlyList<LeftoverRoot> appDataRoots, OrphanRules rules, Func<string, FileAttributes?>? attributes = null)
    {
        // Seules les racines AppData dont le chemin est valide sont retenues, sous leur forme normalisée.
        _roots = appDataRoots
            .Where(r => FolderLocations.IsAppData(r.Location))
            .Select(r => Clean(r.Path) is { } clean ? r with { Path = clean } : null)
            .OfType<LeftoverRoot>()
            .ToList();
        _rules = rules;
        _names = new NameMatcher(rules);
        // The default reader returns null on any error, read as "not found" by Refusal.
        _attributes = attributes ?? ReadAttributes;
    }

    /// <summary>Les racines AppData que connaît ce vérificateur.</summary>
    public IReadOnlyList<LeftoverRoot> Roots => _roots;

    /// <summary>Le vérificateur de la session, sur les racines par défaut.</summary>
    public static LeftoverDeletionCheck ForCurrentUser(OrphanRules rules) =>
        new(LeftoverRoots.Default(), rules);

    /// <summary>Le motif du refus, ou <c>null</c> si le dossier peut aller à la corbeille.</summary>
    public string? Refusal(string path)
    {
        // Relative, network, blank or malformed paths are refused before any disk access.
        var clean = Clean(path);
        if (clean is null)
        {
            return Invalid;
        }
        var parent = Path.GetDirectoryName(clean);
        var root = parent is null ? null : _roots.FirstOrDefault(r => r.Path.Equals(parent, StringComparison.OrdinalIgnoreCase));
        if (root is null)
        {
            return NotDirect;
        }

        var name = Path.GetFileName(clean);
        // Name rules run before the disk is touched, so a protected name is refused even if the
        // folder has vanished.
        if (_rules.SystemFolders.Any(s => s.Matches(name, root.Location)) || _names.IsNeverCandidate(name))
        {
            return SystemFolder;
        }

        // La racine doit être un dossier réel, pas un lien ni un point d'ancrage.
        var rootAttributes = Read(root.Path);
        // A missing root, a root that is a file, or a root that is a reparse point refuses
        // everything, since a link there would send the deletion elsewhere.
        if (rootAttributes is not { } root2 || (root2 & FileAttributes.ReparsePoint) != 0 || (root2 & FileAttributes.Directory) == 0)
        {
            return $"« {root.Path} » passe par un lien ou une jonction (ou est introuvable) : Lanvaria ne supprime rien dessous.";
        }

        // Checked after the root, so a redirected root is reported as such rather than as a
        // vanished folder.
        if (Read(clean) is not { } attributes)
        {
            return Vanished;
        }
        if ((attributes & FileAttributes.ReparsePoint) != 0)
        {
            return BecameLink;
        }
        // The only accepting outcome: an existing, real directory.
        return (attributes & FileAttributes.Directory) == 0 ? NotDirectory : null;
    }

    private FileAttributes? Read(string path)
    {
        try
        {
            // Exceptions from an injected reader count as unreadable, like a missing path.
            return _attributes(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static FileAttributes? ReadAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// La forme normalisée d'un chemin. <see cref="Path.IsPathFullyQualified"/> écarte les chemins
    /// relatifs : sans cela, <see cref="Path.GetFullPath"/> les résoudrait contre le répertoire courant.
    /// Les chemins réseau sont écartés aussi.
    /// </summary>
    internal static string? Clean(string? path)
    {
        // The \\ prefix excludes UNC shares and \\?\ device paths alike.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            // Dropping the trailing separator makes "Foo\" and "Foo" the same path and gives
            // GetDirectoryName the real parent; a drive root like C:\ keeps its separator.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
