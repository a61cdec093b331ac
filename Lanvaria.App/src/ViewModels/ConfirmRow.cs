namespace Lanvaria.App.ViewModels;

/// <summary>
/// A row of the cleanup confirmation dialog: the item, its optional size,
/// detail line and command, and optional per-item warnings. ToString gives
/// the row text, with its size, followed by its warnings.
/// </summary>
public sealed record ConfirmRow(
    string Primary,
    string? SizeText,
    string? Secondary,
    string? Command,
    bool IsPath = false,
    IReadOnlyList<string>? RowWarnings = null)
{
    public IReadOnlyList<string> Warnings => RowWarnings ?? [];

    public bool HasWarnings => Warnings.Count > 0;

    public bool HasCommand => Command is not null;

    /// <summary>
    /// An empty Secondary counts as absent, while an empty SizeText still counts as a size.
    /// </summary>
    public bool HasSecondary => !string.IsNullOrEmpty(Secondary);

    public bool HasSize => SizeText is not null;

    /// <summary>
    /// With Primary "Temp", SizeText "2 Go" and warnings "A." and "B.", this gives "Temp, 2 Go. A.
    /// B.".
    /// </summary>
    public override string ToString() =>
        (SizeText is null ? Primary : Primary + ", " + SizeText)
        + (HasWarnings ? ". " + string.Join(" ", Warnings) : "");
}
