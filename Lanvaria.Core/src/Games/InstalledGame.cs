namespace Lanvaria.Core.Games;

/// <summary>
/// One installed game with its install-folder size and last-played time.
/// </summary>
/// <param name="LastPlayedUtc">null when the launcher reports no time (a Steam
/// game installed but never launched writes LastPlayed="0").</param>
/// <param name="Uninstall">the launcher's own uninstall action.</param>
public sealed record InstalledGame(
    string Id,
    string Name,
    Launcher Launcher,
    string InstallPath,
    long SizeBytes,
    DateTime? LastPlayedUtc,
    LastPlayedSource Source,
    UninstallAction Uninstall)
{
    // Source game service ID for Ubisoft (e.g., 635). Null for other launchers.
    public string? AppId { get; init; }

    // Bytes still downloading for an installing title; null for an
    // up-to-date one. The UI subtracts it from SizeBytes: only landed
    // bytes are deletable.
    public long? BytesToDownload { get; init; }

    // True while this title's install is mid-flight (Steam StateFlags).
    public bool Installing { get; init; }

    // True when a Steam update has been staged and is awaiting apply.
    public bool UpdatePending { get; init; }

    // Non-primary Steam library folders for this title, when the install
    // spans libraries. InstallPath is the largest folder by design and stays
    // that way (the UI shows one folder per game). Empty for every other
    // launcher and for ordinary games.
    public IReadOnlyList<string> AdditionalInstallPaths { get; init; } = Array.Empty<string>();

    /// <summary>The exact Steam app-manifest file for this title - present
    /// when the game had no readable install folder, so the manifest is
    /// the only thing that reserves its name in the library folder.</summary>
    public string? ManifestPath { get; init; }
}
