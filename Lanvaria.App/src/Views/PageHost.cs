using System.Windows;
using System.Windows.Controls;

namespace Lanvaria.App.Views;

/// <summary>
/// Lets a page tell <see cref="PageHost"/> that it does its own scrolling.
/// </summary>
public static class PageHost
{
    /// <summary>True when the content scrolls itself and must not be scrolled by the host.</summary>
    public static readonly DependencyProperty OwnsScrollingProperty =
        DependencyProperty.RegisterAttached("OwnsScrolling", typeof(bool), typeof(PageHost),
            new PropertyMetadata(false));

    /// <summary>
    /// WPF accessors for the attached property. Content that is null or not a DependencyObject
    /// cannot carry the flag, so the host scrolls it.
    /// </summary>
    public static bool GetOwnsScrolling(DependencyObject element) => (bool)element.GetValue(OwnsScrollingProperty);
    public static void SetOwnsScrolling(DependencyObject element, bool value) => element.SetValue(OwnsScrollingProperty, value);

    /// <summary>
    /// True when the host may scroll this content: anything that has not set
    /// <c>OwnsScrolling</c>.
    /// </summary>
    public static bool HostScrollingEnabledFor(object? content)
        => content is not DependencyObject owner || !GetOwnsScrolling(owner);
}
