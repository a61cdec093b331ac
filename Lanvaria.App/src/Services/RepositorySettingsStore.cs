/*
 * Exposes the settings repository through ISettingsStore; every property and method passes
 * straight through, with no caching or checks of its own.
 */
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

public sealed class RepositorySettingsStore : ISettingsStore
{
    private readonly SettingsRepository _repo;

    public RepositorySettingsStore(SettingsRepository repo) => _repo = repo;

    public int StaleGameMonths { get => _repo.StaleGameMonths; set => _repo.StaleGameMonths = value; }
    public int InstallerMaxAgeDays { get => _repo.InstallerMaxAgeDays; set => _repo.InstallerMaxAgeDays = value; }
    public IReadOnlySet<string> Exclusions => _repo.Exclusions;
    public void AddExclusion(string path) => _repo.AddExclusion(path);
    public void RemoveExclusion(string path) => _repo.RemoveExclusion(path);
}
