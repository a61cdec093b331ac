/*
 * Binds the Startup page to its view model, reports when the page is shown or hidden, and forwards
 * shortcut refresh and cancel.
 */
using System.Windows;
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class StartupPage : Page, IPageShortcuts
{
    private readonly StartupViewModel _vm;

    public StartupPage(StartupViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Routed RoutedEventHandler lambdas discard the sender/args parameters.
        Loaded += async (_, _) => await _vm.PageShownAsync();
        // PageHidden pairs with PageShownAsync; Loaded can fire again after Unloaded when the page
        // returns.
        Unloaded += (_, _) => _vm.PageHidden();
    }

    public void Refresh() => _vm.Refresh();
    public void CancelWork() => _vm.Cancel();
}
