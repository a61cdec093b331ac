/*
 * Maps a bound bool to visibility the inverted way: true collapses the element, while false, null
 * or any non-bool value leaves it visible.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lanvaria.App.Controls;

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// One-way only; any binding that writes back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
