namespace Lanvaria.Core.Software;

/// <summary>
/// Caches one Appx snapshot: the inventory is read once and shared until refreshed.
/// </summary>
public sealed class AppxProvider
{
    private readonly IAppxSource _source;
    private readonly object _lock = new();
    private Snapshot? _snapshot;

    public AppxProvider() : this(new WindowsAppxSource())
    {
    }

    public AppxProvider(IAppxSource source)
    {
        _source = source;
    }

    /// <summary>Drop the cached snapshot.</summary>
    public void Refresh()
    {
        lock (_lock)
        {
            _snapshot = null;
        }
    }

    private Snapshot Load()
    {
        lock (_lock)
        {
            // Build runs under the lock, so concurrent first callers read the source only once. A
            // failed read is cached as well, as an empty incomplete snapshot, until Refresh.
            return _snapshot ??= Build();
        }
    }

    private Snapshot Build()
    {
        try
        {
            var result = _source.Read();
            var warnings = new List<string>();
            var complete = true;

            if (result.Skipped > 0)
            {
                // Unreadable packages make the snapshot incomplete. Location failures just warn,
                // because the package itself was read.
                complete = false;
                warnings.Add(result.Skipped == 1
                    ? "1 appli du Microsoft Store n'a pas pu être lue."
                    : $"{result.Skipped} applis du Microsoft Store n'ont pas pu être lues.");
            }

            if (result.Errors.Count > result.Skipped + result.LocationFailures)
            {
                // Errors that no package count accounts for: the package registry itself could not
                // be read, so an empty list is no proof that no app is installed.
                complete = false;
                warnings.Add($"Paquets Appx illisibles : {string.Join(" ; ", result.Errors)}");
            }

            if (result.LocationFailures > 0)
            {
                warnings.Add(result.LocationFailures == 1
                    ? "1 appli du Microsoft Store a été lue sans son dossier d'installation."
                    : $"{result.LocationFailures} applis du Microsoft Store ont été lues sans leur dossier d'installation.");
            }

            return new Snapshot(result.Packages.ToList(), warnings, complete);
        }
        catch (Exception ex)
        {
            // The exception message is shown verbatim inside the French warning.
            return new Snapshot(
                Array.Empty<AppxPackageInfo>(),
                new[] { $"Paquets Appx illisibles : {ex.Message}" },
                false);
        }
    }

    /// <summary>All readable packages from the cached snapshot.</summary>
    public IReadOnlyList<AppxPackageInfo> GetAll() => Load().Packages;

    /// <summary>
    /// Install locations declared by readable packages. A package shared between users appears once
    /// per user; the repeats are dropped.
    /// </summary>
    public IReadOnlyList<string> KnownInstallLocations() =>
        Load().Packages
            .Select(p => LocationText.CleanFolder(p.InstallLocation))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    public IReadOnlyList<string> Warnings => Load().Warnings;

    public bool Complete => Load().Complete;

    private sealed record Snapshot(IReadOnlyList<AppxPackageInfo> Packages, IReadOnlyList<string> Warnings, bool Complete);
}
