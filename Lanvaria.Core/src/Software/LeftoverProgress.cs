namespace Lanvaria.Core.Software;

/// <summary>
/// L'avancement de la détection des restes.
/// </summary>
public sealed record LeftoverScanProgress(int Done, int Total, string? Current);

/// <summary>
/// Record equality compares the Folders and Notes references, not their contents.
/// </summary>
public sealed record LeftoverScan(IReadOnlyList<FolderInfo> Folders, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Le nombre de processus qui n'ont pas pu être inspectés pendant la passe.
    /// </summary>
    public int UninspectedProcesses { get; init; }
}

/// <summary>
/// Les chemins des processus tournants et le nombre de processus qui n'ont pas pu être inspectés.
/// </summary>
public sealed record RunningProcesses(IReadOnlyList<string> Paths, int Uninspected)
{
    /// <summary>
    /// The static getter returns the same empty instance every time, with no paths and zero
    /// uninspected processes.
    /// </summary>
    public static RunningProcesses None { get; } = new([], 0);
}
