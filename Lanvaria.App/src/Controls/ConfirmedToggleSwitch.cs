using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Wpf.Ui.Controls;

namespace Lanvaria.App.Controls;

// Keyboard and UI Automation activation of the switch requests the same click as the mouse.
public sealed class ConfirmedToggleSwitch : ToggleSwitch
{
    public ConfirmedToggleSwitch()
    {
        // Reuses the ToggleSwitch style and template. Otherwise the subclass would look for a
        // style keyed by its own type.
        DefaultStyleKey = typeof(ToggleSwitch);
        SetResourceReference(StyleProperty, typeof(ToggleSwitch));
    }

    // Toggling is the view's decision: the view reverts and asks before committing, so none of
    // the framework's paths may flip IsChecked behind its back.
    protected override void OnToggle()
    {
    }

    /// <summary>
    /// Disabled switches ignore keyboard and automation requests. OnClick raises Click for the
    /// view, while the empty OnToggle leaves IsChecked unchanged.
    /// </summary>
    internal void RequestToggle()
    {
        if (IsEnabled)
        {
            OnClick();
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(ConfirmedToggleSwitch owner) : ToggleButtonAutomationPeer(owner), IToggleProvider
    {
        void IToggleProvider.Toggle() => owner.RequestToggle();

        /// <summary>
        /// Reports IsChecked as is, so the state changes only once the view commits it.
        /// </summary>
        ToggleState IToggleProvider.ToggleState => owner.IsChecked switch
        {
            true => ToggleState.On,
            false => ToggleState.Off,
            null => ToggleState.Indeterminate
        };
    }
}
