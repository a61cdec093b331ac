// Stand-in for WPF-UI (Wpf.Ui.Controls.ToggleSwitch): a toggle button whose look comes from the
// implicit style in the app's token dictionaries.
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

public class ToggleSwitch : ToggleButton
{
}
