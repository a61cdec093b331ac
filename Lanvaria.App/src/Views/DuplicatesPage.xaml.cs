using System.Windows;
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class DuplicatesPage : Page, IPageShortcuts
{
    private readonly DuplicatesViewModel _vm;

    public DuplicatesPage(DuplicatesViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // Runs on every Loaded: the cleaning session starts once, and the shown tab is computed
        // when it has not been yet.
        Loaded += async (_, _) => await _vm.InitializeAsync();
    }

    public void Refresh() => _vm.Refresh();
    public void CancelWork() => _vm.Cancel();
}
