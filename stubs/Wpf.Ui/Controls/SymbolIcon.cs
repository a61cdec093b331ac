// Stand-in for WPF-UI (Wpf.Ui.Controls.SymbolIcon and SymbolRegular): draws the symbol as a glyph
// of the Windows icon font in its Foreground; only the members that Lanvaria uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum SymbolRegular { ShieldTask16, QuestionCircle24, Warning24 }

public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.ShieldTask16, (d, e) => ((SymbolIcon)d).Text = Glyph((SymbolRegular)e.NewValue)));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        Text = Glyph(Symbol);
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    // Shield, Unknown (question mark in a circle) and Warning: the same code points in both fonts.
    private static string Glyph(SymbolRegular symbol) => symbol switch
    {
        SymbolRegular.QuestionCircle24 => "\uE9CE",
        SymbolRegular.Warning24 => "\uE7BA",
        _ => "\uEA18",
    };
}
