namespace Lanvaria.App.Services;

using System.Windows;

using Lanvaria.App.Dialogs;
using Lanvaria.App.ViewModels;

/// <summary>
/// Shows the cleaning confirmation as a modal window over the main window.
/// </summary>
public sealed class ConfirmDialogService : IConfirmDialogService
{
    public Task<bool> ShowAsync(CleanConfirmViewModel dialog)
    {
        Window window = new CleanConfirmDialog(dialog);
        window.Owner = Application.Current?.MainWindow;
        // Blocks until the window closes. The answer comes from the view model, and the returned
        // task is already complete.
        window.ShowDialog();
        return Task.FromResult(dialog.IsConfirmed);
    }
}
