namespace Lanvaria.Tests.Games;

/// <summary>
/// Drive-letter names ("Z:\…") for real temporary folders, for the launcher code that only takes
/// folders of that form. On Windows a temporary folder's own path is one. On Linux such a name is
/// a relative one, resolved against the working directory: a link of that name there leads to the
/// folder, and goes away with this object.
/// </summary>
public sealed class DriveLinks : IDisposable
{
    private readonly string _prefix = @"Z:\lanvaria-" + Guid.NewGuid().ToString("N")[..8] + @"\";
    private readonly List<string> _links = new();

    public string For(string folder)
    {
        if (OperatingSystem.IsWindows()) return folder;
        var name = _prefix + Path.GetFileName(folder);
        var link = Path.Combine(Environment.CurrentDirectory, name);
        Directory.CreateSymbolicLink(link, folder);
        _links.Add(link);
        return name;
    }

    public void Dispose()
    {
        foreach (var link in _links)
        {
            try { File.Delete(link); } catch (IOException) { }
        }
    }
}
