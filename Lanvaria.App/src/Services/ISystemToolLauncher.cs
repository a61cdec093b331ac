namespace Lanvaria.App.Services;

/// <summary>
/// Ouvre une page des Paramètres ou un outil de Windows de la liste <see cref="SystemTools.Allowed"/> ;
/// <see cref="SystemToolLauncher"/> est le raccord réel.
/// </summary>
public interface ISystemToolLauncher
{
    SystemToolOutcome Open(string target);
}
