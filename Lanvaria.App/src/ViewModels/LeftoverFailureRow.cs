namespace Lanvaria.App.ViewModels;

/// <summary>Ligne de la colonne « en échec » du retour d'action : le fichier, sa taille à
/// l'échec, la cause lisible, et l'état « trop grand pour la réparation autonome »
/// (52.7 -- le relancer ne changera rien).</summary>
public sealed record LeftoverFailureRow(string Path, string SizeText, string Reason, bool TooLarge)
{
    /// <summary>
    /// Only path, size and reason are joined with commas; TooLarge is left out of the text form.
    /// </summary>
    public override string ToString() => $"{Path}, {SizeText}, {Reason}";
}
