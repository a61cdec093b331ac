namespace Lanvaria.App.Services;

/// <summary>
/// Demande polie de fermeture d'une application par son nom de processus.
/// </summary>
public interface IProcessCloser
{
    /// <summary>Les noms, parmi ceux donnés, dont un processus tourne encore.</summary>
    IReadOnlyList<string> Running(IEnumerable<string> names);

    /// <summary>Demande la fermeture de la fenêtre principale ; rend le nombre de demandes acceptées.</summary>
    int RequestClose(string name);
}

/// <summary>Un processus qu'on peut seulement prier de fermer sa fenêtre principale.</summary>
public interface IClosableProcess : IDisposable
{
    bool HasMainWindow { get; }

    bool CloseMainWindow();
}
