namespace Lanvaria.Core.Software;

/// <summary>Installed entries read outside the Windows Uninstall registry, by sources that are self-contained.</summary>
public sealed record ExtraInstallResult(
    IReadOnlyList<NamedInstall> Installs,
    bool Complete,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Reading no sources is complete: nothing was attempted, so nothing was missed.
    /// </summary>
    public static ExtraInstallResult Empty { get; } =
        new(Array.Empty<NamedInstall>(), true, Array.Empty<string>());

    /// <summary>Informational notes, not problems: a hint that the launcher could not be found.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}

public static class ExtraInstallSources
{
    /// <summary>
    /// Read every source. A source that fails loses its own entries only, and the result is explicitly
    /// incomplete.
    /// </summary>
    public static ExtraInstallResult ReadAll(IEnumerable<IExtraInstallSource> sources)
    {
        var installs = new List<NamedInstall>();
        var warnings = new List<string>();
        var notes = new List<string>();
        var complete = true;

        foreach (var source in sources)
        {
            try
            {
                var result = source.Read();
                installs.AddRange(result.Installs);
                notes.AddRange(result.Notes);
                warnings.AddRange(result.Warnings);
                // One incomplete source makes the whole result incomplete, because &= never turns
                // it back to true.
                complete &= result.Complete;
            }
            catch (Exception)
            {
                complete = false;
                // Every failing source adds this same text. The Distinct below folds the repeats
                // into a single warning.
                warnings.Add("Les jeux d'un launcher n'ont pas pu être lus : un jeu installé a pu être manqué.");
            }
        }

        // Installs are not deduplicated, so a game reported by two launchers appears twice.
        return new ExtraInstallResult(
            installs,
            complete,
            warnings.Distinct().ToList())
        {
            Notes = notes.Distinct().ToList()
        };
    }
}
