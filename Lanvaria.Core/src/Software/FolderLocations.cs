namespace Lanvaria.Core.Software;

/// <summary>
/// Named Windows folder locations, kept here once instead of being retyped per layer.
/// </summary>
public static class FolderLocations
{
    /// <summary>
    /// These are location names, not paths. Every check compares them ignoring case, so
    /// "programfiles" matches ProgramFiles.
    /// </summary>
    public const string ProgramFiles = "ProgramFiles";
    public const string ProgramFilesX86 = "ProgramFilesX86";
    public const string ProgramData = "ProgramData";
    public const string LocalAppData = "LocalAppData";
    public const string RoamingAppData = "RoamingAppData";
    public const string LocalLowAppData = "LocalLowAppData";
    /// <summary>
    /// InstallShield needs admin in RequiresAdmin but is not counted by IsMachineWide.
    /// </summary>
    public const string InstallShield = "InstallShield";

    /// <summary>Every known location; anything else is unresolvable.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        ProgramFiles, ProgramFilesX86, ProgramData, LocalAppData, RoamingAppData, LocalLowAppData, InstallShield
    ];

    /// <summary>
    /// Null is never a known location.
    /// </summary>
    public static bool IsKnown(string? location) =>
        location is not null && All.Contains(location, StringComparer.OrdinalIgnoreCase);

    /// <summary>The Application Data roots, i.e. where the profile user's own leftovers live.</summary>
    public static bool IsAppData(string? location) =>
        Is(location, LocalAppData) || Is(location, RoamingAppData) || Is(location, LocalLowAppData);

    /// <summary>Locations that need admin to remove from (XF-8).</summary>
    public static bool RequiresAdmin(string? location) =>
        Is(location, ProgramFiles) || Is(location, ProgramFilesX86)
        || Is(location, ProgramData) || Is(location, InstallShield);

    /// <summary>Machine-wide locations, as opposed to per-user ones.</summary>
    public static bool IsMachineWide(string? location) =>
        Is(location, ProgramFiles) || Is(location, ProgramFilesX86) || Is(location, ProgramData);

    /// <summary>
    /// A null location matches nothing, because b is always one of the non-null constants above.
    /// </summary>
    internal static bool Is(string? a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
