using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lanvaria.Core.Software;

/// <summary>
/// Ce qui est installé à un instant donné sur la machine : les programmes du registre, les paquets Store,
/// plus les installs fournies par les sources supplémentaires.
/// </summary>
/// <remarks>
/// <see cref="Complete"/> indique que chaque source a répondu.
/// </remarks>
public sealed record InstalledSnapshot(
    IReadOnlyList<InstalledProgram> Programs,
    IReadOnlyList<string> KnownInstallPaths,
    IReadOnlySet<Guid> UninstallGuids,
    IReadOnlyList<AppxPackageInfo> Appx,
    bool Complete)
{
    /// <summary>
    /// Les installs nommées fournies par les sources supplémentaires.
    /// </summary>
    public IReadOnlyList<NamedInstall> ExtraInstalls { get; init; } = Array.Empty<NamedInstall>();

    /// <summary>
    /// Les dossiers <i>Packages\*</i> de LocalAppData qui correspondent aux paquets Store installés.
    /// </summary>
    public IReadOnlyList<string> AppxDataPaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Construit l'instantané à partir des programmes, des paquets Store et des installs supplémentaires
    /// (celles sans nom sont ignorées).
    /// </summary>
    public static InstalledSnapshot From(
        InstalledProgramsProvider programs,
        AppxProvider appx,
        IEnumerable<NamedInstall>? extraInstalls = null)
    {
        var byName = programs.GetAll();

        // Extra installs with a blank name are dropped here, so neither ExtraInstalls nor the
        // location set ever sees them.
        var named = (extraInstalls ?? Array.Empty<NamedInstall>()).Where(e => !string.IsNullOrWhiteSpace(e.Name)).ToList();

        // Case-insensitive set, so one folder reported by the registry, the Store and an extra
        // source with different casing is kept once.
        var locations = new HashSet<string>(programs.KnownInstallLocations(), StringComparer.OrdinalIgnoreCase);
        locations.UnionWith(appx.KnownInstallLocations());
        foreach (var extra in named)
        {
            // An extra install whose path is refused still stays in ExtraInstalls by name; only
            // its location is left out.
            var location = LocationText.Accepted(extra.InstallPath);
            if (location is not null)
            {
                locations.Add(location);
            }
        }

        var packages = appx.GetAll();
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Without a LocalAppData path no Store data path is built, rather than combining against
        // an empty root; packages with no family name are skipped.
        var appxData = string.IsNullOrEmpty(local)
            ? new List<string>()
            : packages.Select(a => a.PackageFamilyName)
                      .OfType<string>()
                      .Select(f => Path.Combine(local, "Packages", f))
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .ToList();

        // Complete holds only when both providers report complete; the caller may still lower it.
        return new InstalledSnapshot(
            byName,
            locations.ToList(),
            programs.UninstallGuids(),
            packages,
            programs.Complete && appx.Complete)
        {
            ExtraInstalls = named,
            AppxDataPaths = appxData
        };
    }
}
