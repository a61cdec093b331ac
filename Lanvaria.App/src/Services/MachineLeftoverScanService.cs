/*
 * Runs a leftover scan of the machine by wiring a LeftoverAnalysis to installed-program, Appx and
 * game-library sources, orphan rules and a scanner over the chosen roots. ScanAsync stores the
 * caller's token in an AsyncLocal before starting the analysis. The game-library source reads that
 * token lazily, so it sees the cancellation of the scan that invoked it.
 */
using System.IO;
using Lanvaria.Core.Common;
using Lanvaria.Core.Games;
using Lanvaria.Core.Software;

namespace Lanvaria.App.Services;

public sealed class MachineLeftoverScanService : ILeftoverScanService
{
    readonly LeftoverAnalysis _analysis;
    /// <summary>
    /// Kept per async flow, so overlapping scans each read their own token instead of one shared
    /// field.
    /// </summary>
    readonly AsyncLocal<CancellationToken> _scanToken = new();

    public MachineLeftoverScanService(LeftoverDemo demo, IGameLibraryService games, OrphanRules? rules = null)
    {
        // A null demo falls back to the default roots.
        var roots = demo?.Roots ?? LeftoverRoots.Default();

        _analysis = new LeftoverAnalysis(
            new InstalledProgramsProvider(new WindowsRegistryReader()),
            new AppxProvider(),
            ExtraSources(games, () => _scanToken.Value),
            rules is null
                ? () => OrphanRulesLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules"))
                : () => rules,
            a => new LeftoverScanner(roots, a));
    }

    public static IReadOnlyList<IExtraInstallSource> ExtraSources(IGameLibraryService games, Func<CancellationToken>? scanToken = null)
        => [new GameLibraryExtraInstallSource(() => games.GetAsync(refresh: true, ct: scanToken?.Invoke() ?? default))];

    public Task<LeftoverResult> ScanAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct)
    {
        // Set before AnalyzeAsync starts so the value flows into its async calls; outside a scan
        // the lambda reads default, which never cancels.
        _scanToken.Value = ct;
        return _analysis.AnalyzeAsync(progress, ct);
    }

    public FolderExplanation Explain(string path) => _analysis.Explain(path);
}
