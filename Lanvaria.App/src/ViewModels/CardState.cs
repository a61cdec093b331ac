namespace Lanvaria.App.ViewModels;

/// <summary>
/// État d'une carte du check-up. Une carte commence en <see cref="Pending"/> puis prend l'état
/// de son contrôle ; dans un groupe, les cartes sont triées par la valeur de cet état.
/// </summary>
public enum CardState
{
    Pending,
    Ok,
    Conseil,
    Attention,
    Inconnu,
}
