// Stand-in for WPF-UI (Wpf.Ui.Controls.FluentWindow): a plain WPF window.
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}
