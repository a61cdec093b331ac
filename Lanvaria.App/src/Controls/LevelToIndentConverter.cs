/*
 * Turns an int nesting level into a left-only margin of level times the Indent.Step resource;
 * level 3 with a step of 16 gives a left margin of 48.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Lanvaria.App.Controls;

public sealed class LevelToIndentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Without a double resource under that key, step is 0 and no level indents.
        double step = Application.Current?.TryFindResource("Indent.Step") is double d ? d : 0;
        double indent = value is int level ? level * step : 0;
        return new Thickness(indent, 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
