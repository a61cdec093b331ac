namespace Lanvaria.App.Services;

/// <summary>Les réglages que la page Réglages lit et écrit.</summary>
public interface ISettingsStore
{
    int StaleGameMonths { get; set; }

    int InstallerMaxAgeDays { get; set; }

    IReadOnlySet<string> Exclusions { get; }

    void AddExclusion(string path);

    void RemoveExclusion(string path);
}
