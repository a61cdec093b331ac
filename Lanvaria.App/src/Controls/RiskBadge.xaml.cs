/*
 * Shows a RiskLevel as a coloured dot, an icon and a French label. Update chooses a theme resource
 * key and symbol for the level and binds the dot and icon colours to that key.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Shapes;
using Lanvaria.Core.Common;
using Wpf.Ui.Controls;

namespace Lanvaria.App.Controls;

public partial class RiskBadge : UserControl
{
    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(RiskLevel), typeof(RiskBadge),
        new PropertyMetadata(RiskLevel.Safe, (d, _) => ((RiskBadge)d).Update()));

    public RiskBadge()
    {
        InitializeComponent();
        // The property-changed callback does not run for the default Safe value, so this call
        // paints the initial state.
        Update();
    }

    public RiskLevel Level
    {
        get => (RiskLevel)GetValue(LevelProperty);
        set => SetValue(LevelProperty, value);
    }

    /// <summary>
    /// Any value outside the three defined levels throws here, so Update throws for it too.
    /// </summary>
    public static string LabelFor(RiskLevel level) => level switch
    {
        RiskLevel.Safe => "Sans risque",
        RiskLevel.Decide => "À décider",
        RiskLevel.Risky => "Risqué",
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };

    private void Update()
    {
        (string key, SymbolRegular symbol) = Level switch
        {
            RiskLevel.Safe => ("Risk.Safe", global::Wpf.Ui.Controls.SymbolRegular.ShieldTask16),
            RiskLevel.Decide => ("Risk.Decide", global::Wpf.Ui.Controls.SymbolRegular.QuestionCircle24),
            _ => ("Risk.Risky", global::Wpf.Ui.Controls.SymbolRegular.Warning24)
        };
        // Resource references rather than fixed brushes, so a theme switch recolours the dot and
        // icon without another Update.
        Dot.SetResourceReference(Shape.FillProperty, key);
        Icon.SetResourceReference(Control.ForegroundProperty, key);
        Icon.Symbol = symbol;
        Label.Text = LabelFor(Level);
        // The icon and the dot are decorative: the badge is one named unit for screen readers.
        AutomationProperties.SetName(this, Label.Text);
    }
}
