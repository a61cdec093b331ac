namespace Lanvaria.Tests;

/// <summary>A temporary folder that the test fills and that goes away with the test.</summary>
public sealed class TempTree : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("lanvaria-").FullName;

    public string File(string relative, int bytes, DateTime? lastWriteUtc = null, byte fill = 1)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var data = new byte[bytes];
        Array.Fill(data, fill);
        System.IO.File.WriteAllBytes(path, data);
        if (lastWriteUtc is { } when) System.IO.File.SetLastWriteTimeUtc(path, when);
        return path;
    }

    public string Dir(string relative) => Directory.CreateDirectory(Path.Combine(Root, relative)).FullName;

    public void Dispose()
    {
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
