/*
 * Binds the Leftovers page to its view model, initializes it on load, and forwards shortcut
 * refresh and cancel.
 */
using System.Windows;
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class LeftoversPage : Page, IPageShortcuts
{
    private readonly LeftoversViewModel _vm;

    public LeftoversPage(LeftoversViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Runs on every Loaded event, not only the first.
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }

    public void Refresh() => _vm.Refresh();
    public void CancelWork() => _vm.Cancel();
}
