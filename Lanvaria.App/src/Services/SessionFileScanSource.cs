using System.IO;
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.Services;

/// <summary>Adapte la <see cref="ScanSession"/> sur le port vu par les pages de fichiers.</summary>
public sealed class SessionFileScanSource : IFileScanSource
{
    private readonly ScanSession _session;
    public SessionFileScanSource(ScanSession session)
    {
        _session = session;
        // Subscribers always receive this adapter as sender and empty args, never the session's
        // own sender and args. The handler is never detached, so the session keeps this adapter
        // alive.
        _session.StateChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<ScanResult> Results => _session.Results;
    public bool IsScanning => _session.IsScanning;
    public event EventHandler? Changed;
}

/// <summary>
/// La source de fichiers de la démonstration : l'analyseur réel, lancé sur un
/// arbre créé pour l'occasion.
/// </summary>
public sealed class DemoFileScanSource : IFileScanSource
{
    /// <summary>L'interrupteur de l'exécutable : un seul argument, un seul dossier.</summary>
    public const string Switch = "--demo-duplicates";

    /// <summary>
    /// This stays empty until the first successful scan. A failed scan leaves the last results in
    /// place.
    /// </summary>
    private IReadOnlyList<ScanResult> _results = Array.Empty<ScanResult>();

    private DemoFileScanSource(string directory)
    {
        Directory = directory;
    }

    public string Directory { get; }

    /// <summary>Le sous-dossier Downloads de l'arbre de démonstration.</summary>
    public string Downloads => Path.Combine(Directory, "Downloads");

    public IReadOnlyList<ScanResult> Results => _results;
    public bool IsScanning { get; private set; }
    public event EventHandler? Changed;

    /// <summary>
    /// L'argument qui suit l'interrupteur, une chaîne vide s'il manque,
    /// <c>null</c> sans interrupteur.
    /// </summary>
    public static string? DirectoryFrom(IReadOnlyList<string> args)
    {
        // Only the first occurrence of the switch counts, and case is ignored. A trailing switch
        // with nothing after it returns "", which Validate then refuses as blank.
        for (var a = 0; a < args.Count; a++)
            if (string.Equals(args[a], Switch, StringComparison.OrdinalIgnoreCase))
                return a + 1 < args.Count ? args[a + 1] : "";
        return null;
    }

    /// <summary>
    /// La porte de l'interrupteur, séparée du système de fichiers pour le test :
    /// un lien renvoyé comme dossier (une jonction, un raccourci NTFS) ne passe
    /// pas, le dossier doit exister à ce nom et ne pas être un chemin protégé
    /// par la garde.
    /// </summary>
    internal static bool Validate(
        string? directory,
        Func<string, FileAttributes?> attributes,
        Func<string, string?> protection,
        out string? full,
        out string? error)
    {
        full = null;
        // The generic message is set first so every early `return false` reports it. Later checks
        // replace it with a specific message.
        error = $"{Switch} attend un dossier X:\\lanvaria-demo-… (enfant direct d'une racine de disque) créé pour la démonstration.";

        // Les formes refusées sans rien toucher : une valeur vide, un chemin
        // réseau, ou tout ce qui ne commence pas par une lettre de lecteur,
        // un deux-points et un séparateur.
        if (string.IsNullOrWhiteSpace(directory)
            || directory.StartsWith(@"\\", StringComparison.Ordinal)
            || directory.StartsWith("//", StringComparison.Ordinal)
            || directory.Length < 3
            || !char.IsAsciiLetter(directory[0])
            || directory[1] != ':'
            || directory[2] != '\\' && directory[2] != '/')
            return false;

        string full_dir;
        // GetFullPath resolves "." and ".." segments, so "C:\a\..\lanvaria-demo-1" becomes
        // "C:\lanvaria-demo-1" before the parent check. Trimming the trailing separator keeps
        // GetDirectoryName from returning the folder itself.
        try { full_dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)); }
        catch (Exception) { return false; }

        // Un enfant direct d'une racine de disque, nommé lanvaria-demo-….
        var parent = full_dir.Length > 3 ? Path.GetDirectoryName(full_dir) : null;
        // For "C:\lanvaria-demo-1" the parent is "C:\", which has length 3. Any deeper folder has a
        // longer parent and is refused. The bare root "C:\" gets no parent at all.
        if (parent is null || parent.Length != 3 || full_dir[1] != ':'
            || !Path.GetFileName(full_dir).StartsWith("lanvaria-demo-", StringComparison.OrdinalIgnoreCase))
            return false;

        FileAttributes? attrs;
        // A throwing attribute probe counts as a missing folder here.
        try { attrs = attributes(full_dir); }
        catch (Exception) { attrs = null; }
        if (attrs is not { } flags)
        {
            error = $"{Switch} refusé : « {full_dir} » n'existe pas. Crée l'arbre de démonstration, puis relance Lanvaria.";
            return false;
        }
        if ((flags & FileAttributes.ReparsePoint) != 0 || (flags & FileAttributes.Directory) == 0)
        {
            error = $"{Switch} refusé : « {full_dir} » est un lien ou n'est pas un dossier.";
            return false;
        }

        // Le sous-dossier Downloads, s'il existe, ne doit pas être un lien non
        // plus ; des attributs illisibles valent un lien.
        var downloads = Path.Combine(full_dir, "Downloads");
        FileAttributes? downloads_attrs;
        // Here a throwing probe counts as a link and refuses. A null result means the folder is
        // absent, and that passes.
        try { downloads_attrs = attributes(downloads); }
        catch (Exception) { downloads_attrs = FileAttributes.ReparsePoint; }
        if (downloads_attrs is { } dflags)
            if ((dflags & FileAttributes.ReparsePoint) != 0 || (dflags & FileAttributes.Directory) == 0)
            {
                error = $"{Switch} refusé : « {downloads} » est un lien ou n'est pas un dossier.";
                return false;
            }

        // La garde des chemins protégés : indisponible, elle vaut un refus.
        string? refused;
        // The guard is asked about a child path inside the folder, not the folder itself.
        try { refused = protection(full_dir + @"\x"); }
        catch (Exception) { refused = "garde indisponible"; }
        if (refused is not null)
        {
            error = $"{Switch} refusé : « {full_dir} » est protégé ({refused}).";
            return false;
        }

        full = full_dir;
        error = null;
        return true;
    }

    /// <summary>L'interrupteur validé, ou <c>null</c> — sans rien toucher avant.</summary>
    public static bool TryCreate(string? directory, out DemoFileScanSource? demo, out string? error)
    {
        demo = null;

        PathGuard? guard = null;
        // If the guard cannot be built it stays null. The protection callback then answers with a
        // refusal, so there is no demo without a guard.
        try { guard = PathGuard.ForCurrentUser(); }
        catch (Exception) { }
        if (!Validate(directory,
            path => { try { return File.GetAttributes(path); } catch (Exception) { return null; } },
            path =>
            {
                return guard is not null
                    ? guard.IsProtected(path, out var reason) ? reason : null
                    : "garde indisponible";
            },
            out var full,
            out error))
            return false;

        // Validate always sets full when it returns true.
        demo = new DemoFileScanSource(full!);
        return true;
    }

    public async Task StartAsync()
    {
        // A call made while a scan is running returns at once. Nothing is queued.
        if (IsScanning) return;
        IsScanning = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            // L'analyseur réel sur l'arbre de démonstration, une seule fois,
            // sans exclusion ni progression.
            var scanner = new DiskScanner();
            // The scan runs with an empty exclusion set, no progress reporter and no cancellation.
            var result = await scanner.ScanAsync(Directory, new HashSet<string>(), null, CancellationToken.None);

            _results = new[] { result };
        }
        catch (Exception)
        {
            // Un échec garde les résultats précédents.
        }
        finally
        {
            // Changed fires twice per run, at start and here, even when the scan failed.
            IsScanning = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }
}
