/*
 * Binds the startup confirmation view model and turns its CloseRequested event into the window's
 * DialogResult; closing without confirming runs no cancel step here.
 */
using Lanvaria.App.ViewModels;
using Wpf.Ui.Controls;

namespace Lanvaria.App.Dialogs;

public partial class StartupConfirmDialog : FluentWindow
{
    private bool _closing;

    public StartupConfirmDialog(StartupConfirmViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();

        vm.CloseRequested += OnCloseRequested;
        Closing += (_, _) => _closing = true;
        Closed += (_, _) => vm.CloseRequested -= OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, bool confirmed)
    {
        // The flag stops a second DialogResult assignment.
        if (_closing)
        {
            return;
        }

        _closing = true;
        DialogResult = confirmed;
    }
}
