/*
 * Holds a page's title string and an arbitrary Actions object as dependency properties, so each
 * page's markup can set or bind both on one shared control.
 */
using System.Windows;
using System.Windows.Controls;

namespace Lanvaria.App.Controls;

/// <summary>Every page's title row: the title and the page's own actions.
/// </summary>
public partial class PageToolbar : UserControl
{
    /// <summary>
    /// Defaults to an empty string, so the Title getter returns empty rather than null until a
    /// title is set.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(PageToolbar), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
        nameof(Actions), typeof(object), typeof(PageToolbar), new PropertyMetadata(null));

    public PageToolbar() => InitializeComponent();

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}
