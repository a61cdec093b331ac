using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanvaria.App.Controls;

/// <summary>A single-line path display that trims the middle (<c>C:\Users\…\AppData\Local</c>) and
/// shows the full value in a tooltip. WPF's built-in trimming only cuts from an end, and a
/// wrapping TextBlock turns a long path into a tall column.
/// </summary>
public sealed class PathTextBlock : Decorator
{
    public static readonly DependencyProperty FullTextProperty = DependencyProperty.Register(
        nameof(FullText), typeof(string), typeof(PathTextBlock),
        new FrameworkPropertyMetadata(string.Empty,
            FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange,
            (d, e) => ((PathTextBlock)d).OnFullTextChanged((string?)e.NewValue)));

    private const string Ellipsis = "…";

    private readonly TextBlock _text = new() { TextTrimming = TextTrimming.None };
    /// <summary>
    /// NaN equals no width, so the first arrange after a text change always refits.
    /// </summary>
    private double _fittedWidth = double.NaN;

    public PathTextBlock()
    {
        _text.SetResourceReference(FrameworkElement.StyleProperty, "Text.Mono");
        Child = _text;
    }

    public string FullText
    {
        get => (string)GetValue(FullTextProperty);
        set => SetValue(FullTextProperty, value);
    }

    private void OnFullTextChanged(string? value)
    {
        // The full text stays in place until the next arrange fits it, because measure needs the
        // untrimmed width.
        _text.Text = value ?? string.Empty;
        ToolTip = string.IsNullOrEmpty(value) ? null : value;
        _fittedWidth = double.NaN;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Measured at infinite width, with any width trimmed away by the last arrange added back,
        // so the desired width is the whole path's. The reported width is then capped by the
        // constraint, and arrange trims to whatever width it gets.
        _text.Measure(new Size(double.PositiveInfinity, constraint.Height));
        var desired = _text.DesiredSize;
        var fullWidth = desired.Width + TextWidth(FullText ?? string.Empty) - TextWidth(_text.Text);
        return new Size(double.IsInfinity(constraint.Width)
            ? fullWidth
            : Math.Min(fullWidth, constraint.Width), desired.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // Refits only on a width change, because fitting measures the text once per search step.
        if (arrangeSize.Width != _fittedWidth)
        {
            _fittedWidth = arrangeSize.Width;
            _text.Text = Fit(FullText ?? string.Empty, arrangeSize.Width);
        }

        _text.Arrange(new Rect(arrangeSize));
        return arrangeSize;
    }

    // The longest survivable middle cut: keep as many characters as measure inside the width,
    // biasing the extra one to the front so the drive and the tail stay readable.
    private string Fit(string full, double width)
    {
        if (width <= 0 || Fits(full, width))
        {
            return full;
        }

        // Binary search on the count of kept characters. low always fits, and zero keeps only the
        // ellipsis. Rounding keep up makes low advance, so the loop ends.
        int low = 0, high = full.Length;
        while (low < high)
        {
            int keep = (low + high + 1) / 2;
            if (Fits(Cut(full, keep), width)) low = keep; else high = keep - 1;
        }

        return Cut(full, low);
    }

    private static string Cut(string s, int keep)
    {
        // The front takes the odd character. With keep 7 and C:\Users\…\AppData\Local this gives
        // "C:\U…cal".
        int head = (keep + 1) / 2;
        return s[..head] + Ellipsis + s[^(keep - head)..];
    }

    /// <summary>
    /// Measured with the inner TextBlock's font and the current DPI, so it agrees with what
    /// renders.
    /// </summary>
    private bool Fits(string s, double width) => TextWidth(s) <= width;

    private double TextWidth(string s) =>
        new FormattedText(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(_text.FontFamily, _text.FontStyle, _text.FontWeight, _text.FontStretch),
                _text.FontSize, _text.Foreground,
                VisualTreeHelper.GetDpi(this).PixelsPerDip)
            .WidthIncludingTrailingWhitespace;
}
