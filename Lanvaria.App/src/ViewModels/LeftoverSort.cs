namespace Lanvaria.App.ViewModels;

/// <summary>Ordre des restes dans chaque section.</summary>
public enum LeftoverSort
{
    /// <summary>Le plus gros d'abord, puis le nom.</summary>
    Size,

    /// <summary>La confiance la plus haute d'abord, puis la taille.</summary>
    Confidence,

    Name,
}
