namespace Lanvaria.App.Views;

/// <summary>
/// Une page qui a ses propres raccourcis : F5 appelle <see cref="Refresh"/>, Échap
/// <see cref="CancelWork"/>. Sans elle, F5 et Échap agissent sur l'analyse des disques.
/// </summary>
public interface IPageShortcuts
{
    void Refresh();

    void CancelWork();
}
