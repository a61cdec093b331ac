using System.Globalization;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Formatage régional partagé par l'interface : français, heure locale.
/// Les tableaux de dates de tout le produit se lisent donc dans le même format
/// (<c>dd/MM/yyyy</c>, la culture française), quelle que soit la vue.
/// </summary>
internal static class Fr
{
    public static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Local values are kept as they are. Utc and Unspecified values are treated as UTC, then
    /// converted.
    /// </summary>
    private static DateTime Local(DateTime d) =>
        d.Kind == DateTimeKind.Local ? d : DateTime.SpecifyKind(d, DateTimeKind.Utc).ToLocalTime();

    /// <summary>Jour et mois d'une date UTC, en heure locale : l'axe des courbes.</summary>
    public static string Day(DateTime utc) => Local(utc).ToString("dd/MM", Culture);

    /// <summary>Date d'une date UTC (stockée en UTC, affichée en heure locale), vide si inconnue.</summary>
    public static string Date(DateTime utc) => utc == default ? "" : Local(utc).ToString("dd/MM/yyyy", Culture);

    /// <summary>Nombre avec les séparateurs de milliers français.</summary>
    public static string Count(long n) => n.ToString("N0", Culture);

    /// <summary>Nombre de fichiers avec le bon pluriel, partagé par la comparaison et l'Explorateur.</summary>
    public static string Files(long n) => Count(n) + (n > 1 ? " fichiers" : " fichier");
}
