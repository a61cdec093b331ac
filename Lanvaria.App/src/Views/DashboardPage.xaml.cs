using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class DashboardPage : Page, IPageShortcuts
{
    private readonly DashboardViewModel _vm;

    public DashboardPage(DashboardViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Ctrl+R launches the analysis, as F5 does (see DashboardViewModel.StartFromShortcut).
        InputBindings.Add(new KeyBinding(new RelayCommand(_vm.StartFromShortcut), Key.R, ModifierKeys.Control));
        // Runs on every Loaded; the session keeps its first read of the drives until a scan ends.
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }

    public void Refresh() => _vm.StartFromShortcut();
    public void CancelWork() => _vm.CancelFromShortcut();
}
