/*
 * Shows a modal save dialog for a CSV export, opening in the user's Documents folder, and returns
 * the chosen path made absolute, or null when no file was chosen.
 */
namespace Lanvaria.App.Services;

using System.IO;
using System.Windows;

using Microsoft.Win32;

using Lanvaria.App.ViewModels;

/// <summary>
/// Asks where to save a CSV export.
/// </summary>
public sealed class SaveFileService : ISaveFileService
{
    public string? AskCsvPath(string defaultFileName)
    {
        // AddExtension with DefaultExt appends ".csv" to a typed name that has no extension, and
        // OverwritePrompt asks before an existing file is replaced.
        var dlg = new SaveFileDialog
        {
            Title = "Exporter l'historique en CSV",
            FileName = defaultFileName,
            Filter = "Fichier CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        var owner = Application.Current?.MainWindow;
        // ShowDialog returns a nullable bool, so both false and null count as cancelled.
        if (dlg.ShowDialog(owner) != true) return null;

        return Path.GetFullPath(dlg.FileName);
    }
}
