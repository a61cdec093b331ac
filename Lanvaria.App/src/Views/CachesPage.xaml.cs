using System.Windows;
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class CachesPage : Page, IPageShortcuts
{
    private readonly CachesViewModel _vm;

    public CachesPage(CachesViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Runs on every Loaded; the session loads its rules and guard only once.
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }

    public void Refresh() => _vm.Refresh();
    public void CancelWork() => _vm.Cancel();
}
