namespace Lanvaria.Tests;

/// <summary>
/// A temporary folder tree that the product's Windows path handling can walk on Linux too.
/// The code joins a folder and an entry with '\', so the folder "R\a" is, on Linux, the entry
/// named "R\a" beside R. Each folder is laid out under its Windows-form path (holding its files
/// and an empty entry per subfolder, for listing), and each file also stands under its full
/// Windows-form path, so that code opening "R\a\f" finds it. On Windows both forms are one.
/// </summary>
public sealed class TempTree : IDisposable
{
    private readonly string _base = Directory.CreateTempSubdirectory("lanvaria-").FullName;

    public TempTree() => Directory.CreateDirectory(Root);

    /// <summary>The tree's root, without a trailing separator.</summary>
    public string Root => Path.Combine(_base, "root");

    /// <summary>The Windows-form path of <paramref name="relative"/> ("a/b" or "a\b").</summary>
    public string PathOf(string relative) =>
        relative.Length == 0 ? Root : Root + '\\' + relative.Replace('/', '\\').Trim('\\');

    /// <summary>Creates the folder and its parents, and returns its Windows-form path.</summary>
    public string Dir(string relative)
    {
        var segments = relative.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var parent = Root;
        foreach (var segment in segments)
        {
            Directory.CreateDirectory(Path.Combine(parent, segment));
            parent = parent + '\\' + segment;
            Directory.CreateDirectory(parent);
        }
        return parent;
    }

    /// <summary>Writes a file of <paramref name="bytes"/> bytes and returns its Windows-form path.</summary>
    public string File(string relative, int bytes, DateTime? lastWriteUtc = null, byte fill = 1)
    {
        var data = new byte[bytes];
        Array.Fill(data, fill);
        return File(relative, data, lastWriteUtc);
    }

    public string File(string relative, byte[] data, DateTime? lastWriteUtc = null)
    {
        relative = relative.Replace('/', '\\');
        var slash = relative.LastIndexOf('\\');
        var folder = slash < 0 ? Root : Dir(relative[..slash]);
        var name = relative[(slash + 1)..];
        var full = folder + '\\' + name;
        var written = lastWriteUtc ?? DateTime.UtcNow;
        foreach (var path in Path.DirectorySeparatorChar == '\\' ? [full] : new[] { Path.Combine(folder, name), full })
        {
            System.IO.File.WriteAllBytes(path, data);
            System.IO.File.SetLastWriteTimeUtc(path, written);
        }
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(_base, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
