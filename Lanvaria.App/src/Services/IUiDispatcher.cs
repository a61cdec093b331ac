namespace Lanvaria.App.Services;

/// <summary>
/// Remet une action au fil de l'interface. <see cref="WpfUiDispatcher"/> passe par le
/// dispatcher WPF ; un test peut l'exécuter sur place.
/// </summary>
public interface IUiDispatcher
{
    void Post(Action action);
}
