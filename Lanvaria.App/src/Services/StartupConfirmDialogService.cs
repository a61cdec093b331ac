/*
 * Shows the startup confirmation modally over the main window, if there is one, and answers with
 * what the view model recorded rather than the dialog result.
 */
using System.Windows;
using Lanvaria.App.Dialogs;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Services;

public sealed class StartupConfirmDialogService : IStartupConfirmService
{
    public Task<bool> ConfirmAsync(StartupConfirmViewModel dialog)
    {
        var window = new StartupConfirmDialog(dialog) { Owner = Application.Current?.MainWindow };
        window.ShowDialog();
        return Task.FromResult(dialog.IsConfirmed);
    }
}
