using System;
using System.Collections.Generic;
using System.IO;

namespace Lanvaria.Core.Software;

/// <summary>Les dossiers dont les sous-dossiers sont examinés par la détection des restes.</summary>
public static class LeftoverRoots
{
    public const string InstallShieldFolder = "InstallShield Installation Information";

    /// <summary>
    /// Program Files (64 et 32 bits), ProgramData, les trois AppData de l'utilisateur courant et le
    /// dossier d'InstallShield. Un dossier que Windows ne donne pas reste relatif, et le scanner
    /// l'ignore.
    /// </summary>
    public static IReadOnlyList<LeftoverRoot> Default()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return
        [
            new LeftoverRoot(programFiles, FolderLocations.ProgramFiles),
            new LeftoverRoot(programFilesX86, FolderLocations.ProgramFilesX86),
            new LeftoverRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderLocations.ProgramData),
            new LeftoverRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), FolderLocations.LocalAppData),
            new LeftoverRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), FolderLocations.RoamingAppData),
            new LeftoverRoot(string.IsNullOrEmpty(profile) ? "" : Path.Combine(profile, "AppData", "LocalLow"), FolderLocations.LocalLowAppData),
            new LeftoverRoot(string.IsNullOrEmpty(programFilesX86) ? "" : Path.Combine(programFilesX86, InstallShieldFolder), FolderLocations.InstallShield),
        ];
    }
}
