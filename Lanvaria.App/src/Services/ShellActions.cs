/*
 * Opens Explorer at a file, a folder or the Recycle Bin, and copies paths to the clipboard.
 * Explorer is started straight from the Windows folder, with an argument these helpers build.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Lanvaria.App.Services;

public interface IShellActions
{
    void OpenInExplorer(string path);
    void CopyPath(string path);
    /// <summary>
    /// These default bodies throw NotSupportedException, so an implementer needs to provide only
    /// the first two members.
    /// </summary>
    void OpenRecycleBin() => throw new NotSupportedException();
    void OpenFolder(string path) => throw new NotSupportedException();
}

public sealed class ShellActions : IShellActions
{
    public static string SelectArgument(string path)
    {
        // A quote would close the quoted argument early, so such paths are refused, as are blank
        // and relative ones; C:\a b\f.txt becomes /select,"C:\a b\f.txt".
        if (string.IsNullOrWhiteSpace(path) || path.Contains('"') || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Chemin absolu attendu.", nameof(path));
        return $"/select,\"{path}\"";
    }

    public void OpenInExplorer(string path)
    {
        // Disposing only releases the process handle; Explorer keeps running.
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            SelectArgument(path))
        { UseShellExecute = false });
    }

    public static string FolderArgument(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('"') || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Chemin absolu attendu.", nameof(path));
        return $"\"{path}\"";
    }

    public void OpenFolder(string path)
    {
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            FolderArgument(path))
        { UseShellExecute = false });
    }

    public void CopyPath(string path) => Clipboard.SetText(path);

    public void OpenRecycleBin()
    {
        using var process = Process.Start(new ProcessStartInfo(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"),
            "shell:RecycleBinFolder")
        { UseShellExecute = false });
    }
}
