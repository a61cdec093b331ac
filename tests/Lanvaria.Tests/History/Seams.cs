using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.Tests.History;

/// <summary>Records what the pages ask the Explorer to open.</summary>
internal sealed class ShellLog : IShellActions
{
    public List<string> Opened { get; } = [];
    public void OpenInExplorer(string path) => Opened.Add(path);
    public void CopyPath(string path) => Opened.Add(path);
    public void OpenFolder(string path) => Opened.Add(path);
}

/// <summary>The save dialog, answered with a fixed path.</summary>
internal sealed class SaveAs(string path) : ISaveFileService
{
    public string? AskCsvPath(string defaultFileName) => path;
}

/// <summary>The folder picker, answered with <see cref="Next"/>.</summary>
internal sealed class Picker : IFolderPicker
{
    public string? Next { get; set; }
    public string? PickFolder(string title) => Next;
}

/// <summary>A Recycle Bin holding 5 000 bytes on every drive, emptied without error.</summary>
internal sealed class FullBin : IRecycleBinShell
{
    public RecycleBinQuery Query(string driveRoot) => new(true, 5_000, 2);
    public int Empty(string driveRoot) => 0;
}
