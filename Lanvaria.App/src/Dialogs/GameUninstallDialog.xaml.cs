/*
 * Hosts the game uninstall confirmation: the view model's CloseRequested sets DialogResult to its
 * confirmed flag, and the handler is detached once the window closes.
 */
using Lanvaria.App.ViewModels;
using Wpf.Ui.Controls;

namespace Lanvaria.App.Dialogs;

public partial class GameUninstallDialog : FluentWindow
{
    private bool _closing;

    public GameUninstallDialog(GameUninstallConfirmViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();

        vm.CloseRequested += OnCloseRequested;
        Closing += (_, _) => _closing = true;
        Closed += (_, _) => vm.CloseRequested -= OnCloseRequested;
    }

    private void OnCloseRequested(object? sender, bool confirmed)
    {
        // Requests after closing has begun are dropped.
        if (_closing)
        {
            return;
        }

        _closing = true;
        DialogResult = confirmed;
    }
}
