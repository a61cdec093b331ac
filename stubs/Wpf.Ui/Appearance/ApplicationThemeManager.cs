// Stand-in for WPF-UI (Wpf.Ui.Appearance.ApplicationThemeManager and SystemTheme): reads the
// system's app theme choice; only the members that Lanvaria uses.
using Microsoft.Win32;

namespace Wpf.Ui.Appearance;

public enum SystemTheme { Unknown, Light, Dark }

public static class ApplicationThemeManager
{
    private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    /// <summary>
    /// The apps' theme chosen in Windows settings (AppsUseLightTheme: 0 = dark); Unknown when the
    /// value is absent or unreadable.
    /// </summary>
    public static SystemTheme GetSystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue("AppsUseLightTheme") switch
            {
                int value => value == 0 ? SystemTheme.Dark : SystemTheme.Light,
                _ => SystemTheme.Unknown,
            };
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException
            or System.IO.IOException or PlatformNotSupportedException)
        {
            return SystemTheme.Unknown;
        }
    }
}
