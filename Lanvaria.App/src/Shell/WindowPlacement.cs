using System.IO;
using System.Text.Json;
using System.Windows;

namespace Lanvaria.App.Shell;

/// <summary>
/// Cadre de la fenêtre : emplacement, taille et état maximisé.
/// </summary>
/// <remarks>
/// Fichier de préférences, pas une base : JSON dans <c>%LOCALAPPDATA%\Lanvaria</c>. Un cadre
/// enregistré n'est pas rejoué tel quel : <see cref="Fit"/> le recale sur l'ensemble des écrans
/// présents.
/// </remarks>
public sealed record WindowPlacement(double Left, double Top, double Width, double Height, bool Maximized)
{
    /// <summary>
    /// This file is per user and per machine. Save creates the folder.
    /// </summary>
    public static string DefaultPath { get; } = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvaria", "window.json");

    /// <summary>
    /// Le cadre enregistré, recalé dans le rectangle englobant des écrans présents : assez grand
    /// pour porter la taille minimale, entièrement dans le rectangle, maximisé ou non. Un écran
    /// débranché rapproche le cadre plutôt que de le perdre hors écran.
    /// </summary>
    public static WindowPlacement? Fit(WindowPlacement? saved, Rect virtualScreen, Size minSize)
    {
        // With no saved frame or no usable screen rectangle, the result is null and the caller
        // keeps its default frame.
        if (saved is null || virtualScreen.IsEmpty || virtualScreen.Width <= 0 || virtualScreen.Height <= 0)
            return null;
        // NaN or infinite values and a non-positive size are rejected rather than clamped.
        if (new[] { saved.Left, saved.Top, saved.Width, saved.Height }.Any(v => !double.IsFinite(v))
            || saved.Width <= 0 || saved.Height <= 0)
            return null;
        // The minimum is applied first, then the screen cap. A saved 600 with minimum 800 on a
        // 1920 screen gives 800; on a 700 screen it gives 700.
        double width = Math.Min(Math.Max(saved.Width, minSize.Width), virtualScreen.Width);
        double height = Math.Min(Math.Max(saved.Height, minSize.Height), virtualScreen.Height);
        // The width never exceeds the screen, so Right - width is at least Left and Clamp cannot
        // throw. Left 2500, width 800, screen 0..1920 gives 1120.
        double left = Math.Clamp(saved.Left, virtualScreen.Left, virtualScreen.Right - width);
        double top = Math.Clamp(saved.Top, virtualScreen.Top, virtualScreen.Bottom - height);
        return saved with { Left = left, Top = top, Width = width, Height = height };
    }

    public static WindowPlacement? Load(string path)
    {
        try
        {
            // A missing file gives null, and so does a file holding the JSON literal null.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or NotSupportedException)
        {
            return null;   // fichier illisible : ouverture au cadre par défaut
        }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Écriture impossible : le cadre n'est simplement pas enregistré.
        }
    }
}
