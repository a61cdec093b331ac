using System.Windows.Media;

namespace Lanvaria.App.Theme;

/// <summary>
/// Contraste de l'accent : rapport de contraste WCAG 2 entre deux couleurs
/// opaques, accent relevé jusqu'à un seuil sur un fond, et texte lisible sur l'accent.
/// </summary>
public static class AccentAdjuster
{
    // Halvings of the search toward white or black: 1/256 of the way, about one colour unit.
    private const int SearchSteps = 8;

    /// <summary>
    /// L'accent tel quel s'il atteint <paramref name="minRatio"/> sur <paramref name="background"/> ;
    /// sinon, le plus proche mélange de l'accent vers le blanc (fond sombre) ou vers le noir (fond
    /// clair) qui l'atteint.
    /// </summary>
    public static Color EnsureContrast(Color accent, Color background, double minRatio)
    {
        accent = Color.FromRgb(accent.R, accent.G, accent.B);
        if (ContrastRatio(accent, background) >= minRatio)
            return accent;
        // The accent moves away from the background's side: toward white on a dark background,
        // toward black on a light one. Fully mixed gives the highest contrast there is.
        Color target = Luminance(background) < 0.5 ? Colors.White : Colors.Black;
        double low = 0, high = 1;
        for (int i = 0; i < SearchSteps; i++)
        {
            double mid = (low + high) / 2;
            if (ContrastRatio(Mix(accent, target, mid), background) >= minRatio) high = mid; else low = mid;
        }
        return Mix(accent, target, high);
    }

    /// <summary>Blanc ou noir, celui qui contraste le plus avec l'accent.</summary>
    public static Color ForegroundOn(Color accent) =>
        ContrastRatio(Colors.White, accent) >= ContrastRatio(Colors.Black, accent) ? Colors.White : Colors.Black;

    /// <summary>Rapport de contraste WCAG 2 : (L1 + 0,05) / (L2 + 0,05), de 1 à 21.</summary>
    private static double ContrastRatio(Color a, Color b)
    {
        double la = Luminance(a), lb = Luminance(b);
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    // Relative luminance of sRGB (WCAG 2).
    private static double Luminance(Color c) =>
        0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);

    private static double Linear(byte channel)
    {
        double s = channel / 255.0;
        return s <= 0.04045 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
    }

    private static Color Mix(Color from, Color to, double t) => Color.FromRgb(
        (byte)Math.Round(from.R + (to.R - from.R) * t),
        (byte)Math.Round(from.G + (to.G - from.G) * t),
        (byte)Math.Round(from.B + (to.B - from.B) * t));
}
