namespace Lanvaria.App.ViewModels;

/// <summary>Un seuil d'affichage des contenus. Aucun seuil n'est jamais suppressif.</summary>
public sealed record MinSizeOption(long Bytes, string Label)
{
    /// <summary>
    /// Returning Label makes lists and combo boxes show the label instead of the record's generated
    /// text.
    /// </summary>
    public override string ToString() => Label;
}
