using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;

namespace Lanvaria.App.Theme;

/// <summary>
/// Chargement, remplacement et contrôle des jetons de couleur.
/// Seules les valeurs portées par <c>Tokens.Dark.xaml</c> / <c>Tokens.Light.xaml</c> sont
/// remplacées ; les clés sémantiques (<c>Bg.*</c>, <c>Label.*</c>, <c>Accent.*</c>) restent les mêmes.
/// </summary>
/// <remarks>
/// Le dictionnaire de jetons est placé dans les <c>MergedDictionaries</c> du dictionnaire reçu ;
/// un dictionnaire de jetons déjà présent y est remplacé à la même position.
/// </remarks>
public static class ThemeTokens
{
    public const string DarkFile = "Tokens.Dark.xaml";
    public const string LightFile = "Tokens.Light.xaml";
    private const string Folder = "pack://application:,,,/Lanvaria.App;component/Theme/";

    /// <summary>
    /// Seuil de contraste de l'accent sur les fonds <c>Bg.Content</c> et <c>Bg.Window</c> ;
    /// l'accent est relevé jusqu'à ce seuil.
    /// </summary>
    public const double AccentMinRatio = 3.0;

    /// <summary>Clés redonnées par les jetons système en contraste élevé (exemple 7).</summary>
    public static IReadOnlyList<string> HighContrastKeys { get; } =
    [
        "Bg.Window", "Bg.Content", "Bg.Elevated", "Bg.Hover",
        "Label.Primary", "Label.Secondary", "Label.Tertiary", "Separator",
    ];

    /// <summary>
    /// Clés que WPF UI lit directement, sans passer par les jetons : le fond du contenu de
    /// <c>NavigationView</c> et sa bordure reçoivent les mêmes brosses sémantiques que le reste
    /// de la fenêtre.
    /// </summary>
    private static readonly (string System, string Semantic)[] WpfUiBridge =
    [
        ("NavigationViewContentBackground", "Bg.Content"),
        ("NavigationViewContentGridBorderBrush", "Separator"),
    ];

    /// <summary>Bascule entre les jeux de jetons et applique l'accent.</summary>
    public static void Apply(ResourceDictionary resources, bool dark, bool highContrast,
                             Color systemAccent)
    {
        // The token set is swapped first, so the Bg.Content.Color and Bg.Window.Color values read
        // below for the accent contrast come from the chosen Dark or Light set.
        SwapTokenDictionary(resources, dark ? DarkFile : LightFile);
        // Un overlay précédent est retiré avant tout : les remplacements utilisateur
        // (SystemColors) ne reviennent pas sur les valeurs fixées par le jeu Dark/Light.
        foreach (string key in HighContrastKeys)
        {
            // Keys set directly on this dictionary take precedence over its merged dictionaries,
            // so both the brush and its ".Color" twin must go, or the token set's values stay
            // hidden.
            resources.Remove(key);
            resources.Remove(key + ".Color");
        }
        if (highContrast)
        {
            // Exemple 7 : fonds, textes, séparateur et accent viennent des couleurs système.
            SetColor(resources, "Bg.Window", SystemColors.WindowColor);
            SetColor(resources, "Bg.Content", SystemColors.WindowColor);
            SetColor(resources, "Bg.Elevated", SystemColors.WindowColor);
            SetColor(resources, "Bg.Hover", SystemColors.WindowColor);
            SetColor(resources, "Label.Primary", SystemColors.WindowTextColor);
            SetColor(resources, "Label.Secondary", SystemColors.WindowTextColor);
            SetColor(resources, "Label.Tertiary", SystemColors.GrayTextColor);
            SetColor(resources, "Separator", SystemColors.WindowTextColor);
            SetColor(resources, "Accent", SystemColors.HighlightColor);
            SetColor(resources, "Accent.Foreground", SystemColors.HighlightTextColor);
        }
        else
        {
            // Accent système, ou bleu système à défaut.
            Color accent = systemAccent.A == 0
                ? (Color)resources["System.Blue.Color"] : systemAccent;
            // L'accent est relevé jusqu'au seuil sur les deux fonds qui accueillent des
            // contrôles : Bg.Content puis Bg.Window.
            accent = AccentAdjuster.EnsureContrast(
                accent, (Color)resources["Bg.Content.Color"], AccentMinRatio);
            // This second pass starts from the accent already raised for Bg.Content, not from the
            // system accent.
            accent = AccentAdjuster.EnsureContrast(
                accent, (Color)resources["Bg.Window.Color"], AccentMinRatio);
            SetColor(resources, "Accent", accent);
            SetColor(resources, "Accent.Foreground", AccentAdjuster.ForegroundOn(accent));
        }

        // This runs after both branches, so the WPF UI keys always receive the brush just chosen,
        // high-contrast included. It copies the brush object itself, so every Apply must repeat
        // it.
        foreach (var (system, semantic) in WpfUiBridge)
            resources[system] = resources[semantic];
    }

    private static void SwapTokenDictionary(ResourceDictionary resources, string fileName)
    {
        Collection<ResourceDictionary> merged = resources.MergedDictionaries;
        // The match is on the file-name suffix, ignoring case, so either token set is found
        // whatever the rest of its URI.
        ResourceDictionary? current = merged.FirstOrDefault(d =>
            d.Source?.OriginalString is { } s && (s.EndsWith(DarkFile, StringComparison.OrdinalIgnoreCase)
                                                || s.EndsWith(LightFile, StringComparison.OrdinalIgnoreCase)));
        // If the wanted set is already merged, nothing is reloaded.
        if (current?.Source?.OriginalString.EndsWith(fileName, StringComparison.OrdinalIgnoreCase) == true)
            return;
        var fresh = new ResourceDictionary
        {
            Source = new Uri(Folder + fileName, UriKind.Absolute),
        };
        // Replacing at the same index keeps its precedence among the merged dictionaries, where
        // later entries win.
        if (current is null)
            merged.Add(fresh);
        else
            merged[merged.IndexOf(current)] = fresh;
    }

    private static void SetColor(ResourceDictionary resources, string key, Color color)
    {
        resources[key + ".Color"] = color;   // lu pour le contraste de l'accent
        var brush = new SolidColorBrush(color);
        // A frozen brush cannot change and can be shared across threads.
        brush.Freeze();
        resources[key] = brush;
    }
}
