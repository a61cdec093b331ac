namespace Lanvaria.App.Services;

/// <summary>Les dossiers que l'utilisateur a choisi d'ignorer dans les restes.</summary>
public interface ILeftoverExclusions
{
    /// <summary>Les chemins exclus ; chacun exclut aussi tout ce qui est dessous.</summary>
    IReadOnlySet<string> Load();

    void Add(string path);
}
