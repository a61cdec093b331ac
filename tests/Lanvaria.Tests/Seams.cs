using Lanvaria.App.Services;
using Lanvaria.Core.Drives;

namespace Lanvaria.Tests;

/// <summary>Each root in <see cref="Roots"/> stands as one fixed drive.</summary>
internal sealed class TreeDrives : IDriveProvider
{
    public TreeDrives(params string[] roots) => Roots.AddRange(roots);

    public List<string> Roots { get; } = [];

    public Task<IReadOnlyList<DriveCard>> GetFixedDrivesAsync() => Task.FromResult<IReadOnlyList<DriveCard>>(
        Roots.Select(r => new DriveCard(r, null, "SSD", 0, 0, "", false)).ToList());
}

/// <summary>Records what the pages ask of the shell.</summary>
internal sealed class ShellLog : IShellActions
{
    public List<string> Opened { get; } = [];
    public List<string> Copied { get; } = [];
    public void OpenInExplorer(string path) => Opened.Add(path);
    public void CopyPath(string path) => Copied.Add(path);
}
