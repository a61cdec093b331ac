// Stand-in for WPF-UI (Wpf.Ui.Controls.SymbolIcon and SymbolRegular): a plain control that holds
// the symbol; only the members that Lanvaria uses.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public enum SymbolRegular { ShieldTask16, QuestionCircle24, Warning24 }

public class SymbolIcon : Control
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon), new PropertyMetadata(SymbolRegular.ShieldTask16));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }
}
