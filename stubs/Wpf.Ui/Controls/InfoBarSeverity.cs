// Stand-in for WPF-UI (Wpf.Ui.Controls.InfoBarSeverity): only the members that Lanvaria uses.
namespace Wpf.Ui.Controls;

public enum InfoBarSeverity { Informational, Success, Warning, Error }
