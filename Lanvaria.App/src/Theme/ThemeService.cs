using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;
using Wpf.Ui.Appearance;

namespace Lanvaria.App.Theme;

/// <summary>
/// Applique les jetons (<see cref="ThemeTokens"/>) selon le choix clair/sombre de Windows, le
/// contraste élevé et la couleur d'accent, puis les réapplique quand l'un d'eux change tant que
/// la fenêtre est ouverte.
/// </summary>
public sealed class ThemeService
{
    private const string DwmKey = @"Software\Microsoft\Windows\DWM";

    public void Apply(Window window)
    {
        ApplySystemChoice();

        // Static events would keep the window alive: the subscriptions end with it.
        UserPreferenceChangedEventHandler onPreference = (_, e) =>
        {
            // The light/dark switch and the accent arrive as General and Color changes.
            if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color
                or UserPreferenceCategory.VisualStyle or UserPreferenceCategory.Accessibility)
                window.Dispatcher.BeginInvoke(ApplySystemChoice);
        };
        System.ComponentModel.PropertyChangedEventHandler onParameter = (_, e) =>
        {
            if (e.PropertyName == nameof(SystemParameters.HighContrast))
                window.Dispatcher.BeginInvoke(ApplySystemChoice);
        };
        SystemEvents.UserPreferenceChanged += onPreference;
        SystemParameters.StaticPropertyChanged += onParameter;
        window.Closed += (_, _) =>
        {
            SystemEvents.UserPreferenceChanged -= onPreference;
            SystemParameters.StaticPropertyChanged -= onParameter;
        };
    }

    /// <summary>
    /// The tokens go to the application's resources, so the dialogs (other windows) share them.
    /// </summary>
    private static void ApplySystemChoice() =>
        ThemeTokens.Apply(Application.Current.Resources,
            dark: ApplicationThemeManager.GetSystemTheme() == SystemTheme.Dark,
            highContrast: SystemParameters.HighContrast,
            systemAccent: SystemAccent());

    /// <summary>
    /// The accent chosen in Windows (DWM AccentColor, 0xAABBGGRR); a transparent colour when it
    /// cannot be read, which makes <see cref="ThemeTokens"/> use the system blue.
    /// </summary>
    private static Color SystemAccent()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(DwmKey);
            if (key?.GetValue("AccentColor") is not int value)
                return default;
            uint abgr = unchecked((uint)value);
            return Color.FromArgb((byte)(abgr >> 24), (byte)abgr, (byte)(abgr >> 8), (byte)(abgr >> 16));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
            or System.IO.IOException or PlatformNotSupportedException)
        {
            return default;
        }
    }
}
