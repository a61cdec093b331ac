/*
 * Shows the clean confirmation for its view model and sets DialogResult when the view model raises
 * CloseRequested; after the window closes, a false IsConfirmed makes it run CancelCommand.
 */
using Lanvaria.App.ViewModels;
using Wpf.Ui.Controls;

namespace Lanvaria.App.Dialogs;

public partial class CleanConfirmDialog : FluentWindow
{
    private readonly CleanConfirmViewModel _vm;
    private bool _closing;

    public CleanConfirmDialog(CleanConfirmViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();

        vm.CloseRequested += OnCloseRequested;
        Closing += (_, _) => _closing = true;
        Closed += (_, _) =>
        {
            vm.CloseRequested -= OnCloseRequested;
            if (!vm.IsConfirmed)
            {
                // Escape or the X button: the clean is declined.
                vm.CancelCommand.Execute(null);
            }
        };
    }

    private void OnCloseRequested(object? sender, bool confirmed)
    {
        // Once Closing has fired or an earlier request has set DialogResult, later requests are
        // ignored so the window is not closed twice.
        if (_closing)
        {
            return;
        }

        _closing = true;
        DialogResult = confirmed;
    }
}
