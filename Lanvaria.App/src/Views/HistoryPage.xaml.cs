/*
 * Binds the History page to its view model and loads history each time Loaded fires.
 */
using System.Windows;
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class HistoryPage : Page
{
    public HistoryPage(HistoryViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
        Loaded += async (_, _) => await vm.LoadAsync();
    }
}
