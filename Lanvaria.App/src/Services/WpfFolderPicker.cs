/*
 * Asks for a single folder over the main window and returns its full path, or null when the dialog
 * is not confirmed.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace Lanvaria.App.Services;

public sealed class WpfFolderPicker : IFolderPicker
{
    public string? PickFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        return dialog.ShowDialog(Application.Current?.MainWindow) != true ? null : Path.GetFullPath(dialog.FolderName);
    }
}
