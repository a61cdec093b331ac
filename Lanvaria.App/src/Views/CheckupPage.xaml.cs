using System.Windows;
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class CheckupPage : Page, IPageShortcuts
{
    private readonly CheckupViewModel _vm;

    public CheckupPage(CheckupViewModel vm)
    {
        _vm = vm;
        DataContext = vm;
        InitializeComponent();
        // The first showing runs the checks; later showings join a run or redo a stopped one.
        Loaded += async (_, _) => await _vm.PageShownAsync();
        // Paired with Loaded, so a run left behind by a hidden page is stopped and redone later.
        Unloaded += (_, _) => _vm.PageHidden();
    }

    public void Refresh() => _vm.Refresh();
    public void CancelWork() => _vm.Cancel();
}
