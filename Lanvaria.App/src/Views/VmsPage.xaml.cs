/*
 * Sets the view model as the page's data context and adds no other logic.
 */
using System.Windows.Controls;
using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Views;

public partial class VmsPage : Page
{
    public VmsPage(VmsViewModel vm)
    {
        DataContext = vm;
        InitializeComponent();
    }
}
