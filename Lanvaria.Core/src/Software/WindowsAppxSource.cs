using System;
using System.Collections.Generic;

using Windows.Management.Deployment;

namespace Lanvaria.Core.Software;

/// <summary>La liste des packages de l'utilisateur courant, comme <c>Get-AppxPackage</c>.
/// <see cref="PackageManager.FindPackagesForUser(string)"/> avec une chaîne vide, comme le cmdlet : les packages de l'utilisateur courant, pas ceux de toutes les sessions — un SID d'utilisateur exige qu'on sache où le lire.</summary>
public sealed class WindowsAppxSource : IAppxSource {
    /// <summary>
    /// Only the package list is returned here; the failure counts and messages from Read are
    /// dropped.
    /// </summary>
    public IReadOnlyList<AppxPackageInfo> GetPackages() => Read().Packages;

    public AppxReadResult Read() {
        List<AppxPackageInfo> packages = [];
        List<string> failures = [];
        // failed counts packages left out entirely. locationFailed counts packages kept with a
        // null location. Both kinds also add a message to failures.
        int failed = 0;
        int locationFailed = 0;
        // Each package is guarded on its own: one unreadable package must not cost the whole list.
        foreach (Windows.ApplicationModel.Package package in new PackageManager().FindPackagesForUser(string.Empty)) {
            try {
                Windows.ApplicationModel.PackageId identity = package.Id;
                string name = identity.Name ?? "";
                string fullName = identity.FullName ?? "";
                string publisher = identity.Publisher ?? "";
                // The family name is what registry entries reference their Appx by.
                string? familyName = null;
                // A FamilyName failure is swallowed and not counted, so the package is still
                // listed without it.
                try { familyName = identity.FamilyName; } catch (Exception) { familyName = null; }
                // InstalledPath first; only when it gives nothing is InstalledLocation asked. A folder that neither
                // can give, after a failure, counts as unreadable.
                string? location = null;
                bool locationAccessDenied = false;
                try { location = package.InstalledPath; } catch (Exception) { locationAccessDenied = true; }
                if (string.IsNullOrWhiteSpace(location)) {
                    try {
                        location = package.InstalledLocation?.Path;
                        // A successful fallback clears the InstalledPath failure. A null
                        // InstalledLocation gives no location and no failure.
                        locationAccessDenied = false;
                    } catch (Exception) { locationAccessDenied = true; }
                }
                if (string.IsNullOrWhiteSpace(location)) {
                    location = null;
                    // A package without a folder, but with no failure on either attempt, is kept
                    // with a null location and not counted as a failure.
                    if (locationAccessDenied) {
                        locationFailed++;
                        failures.Add(name + " : dossier illisible");
                    }
                }
                packages.Add(new AppxPackageInfo(name, fullName, publisher, location) { PackageFamilyName = familyName });
            } catch (Exception ex) {
                failed++;
                failures.Add(ex.Message);
            }
        }
        return new AppxReadResult(packages, failed, failures) { LocationFailures = locationFailed };
    }
}
