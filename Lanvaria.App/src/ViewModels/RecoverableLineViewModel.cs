using CommunityToolkit.Mvvm.ComponentModel;
using Lanvaria.App.Controls;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>One line of the recoverable area (spec 12.13): a piece of text with the risk level that colors its prefix.</summary>
public sealed partial class RecoverableLineViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleText))]
    private string _text;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasHint))]
    [NotifyPropertyChangedFor(nameof(AccessibleText))]
    private string? _hint;

    public RecoverableLineViewModel(RiskLevel level)
    {
        Level = level;
        // The line shows "-" until text is set, so AccessibleText never has an empty middle.
        _text = "-";
    }

    /// <summary>The risk level that colors the prefix.</summary>
    public RiskLevel Level { get; }

    /// <summary>En clair in front of the text: the color alone never conveys the level.</summary>
    public string Label => RiskBadge.LabelFor(Level);

    public bool HasHint => Hint is not null;

    /// <summary>
    /// One sentence per line for the report's automation name: the label, the wording and the hint all reach Narrator from there.
    /// </summary>
    public string AccessibleText => Label + " : " + Text + (Hint is null ? "" : ", " + Hint);
}
