using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.Tests.History;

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
