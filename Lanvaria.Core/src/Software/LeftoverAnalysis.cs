/*
 * Runs the leftover-folder analysis on a thread-pool task. It loads the rules, refreshes the
 * installed-program and Store package providers, reads the extra install sources, and builds an
 * InstalledSnapshot. It then scans folders with a scanner made from those rules and has an
 * OrphanDetector judge them. The detector, snapshot, folders keyed by path and the timestamp are
 * kept under a lock, so Explain can re-judge one folder against that exact scan; before any
 * analysis finishes, Explain returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvaria.Core.Software;

/// <summary>
/// L'ensemble du parcours « fantômes » : instantané → scan → rapprochement, exécuté en tâche de fond.
/// </summary>
public sealed class LeftoverAnalysis
{
    private readonly InstalledProgramsProvider _programs;
    private readonly AppxProvider _appx;
    private readonly IReadOnlyList<IExtraInstallSource> _extras;
    private readonly Func<OrphanRules> _loadRules;
    /// <summary>
    /// A new scanner is built from the rules loaded for each analysis.
    /// </summary>
    private readonly Func<OrphanRules, LeftoverScanner> _scanner;
    private readonly Func<DateTime> _now;

    // Le dernier scan, conservé pour expliquer un dossier avec les mêmes règles et le même instantané.
    private (OrphanDetector Detector, InstalledSnapshot Snapshot, IReadOnlyDictionary<string, FolderInfo> Folders, DateTime Now)? _last;
    private readonly object _lock = new();

    public LeftoverAnalysis(
        InstalledProgramsProvider programs,
        AppxProvider appx,
        IReadOnlyList<IExtraInstallSource> extras,
        Func<OrphanRules> loadRules,
        Func<OrphanRules, LeftoverScanner> scanner,
        Func<DateTime>? nowUtc = null)
    {
        _programs = programs;
        _appx = appx;
        _extras = extras;
        _loadRules = loadRules;
        _scanner = scanner;
        // Without a supplied clock, the current UTC time is used.
        _now = nowUtc ?? (() => DateTime.UtcNow);
    }

    /// <summary>
    /// Rafraîchit les sources, prend l'instantané, scanne les dossiers et rapproche les deux.
    /// </summary>
    public Task<LeftoverResult> AnalyzeAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct) =>
        Task.Run(() => AnalyzeCoreAsync(progress, ct), ct);

    private async Task<LeftoverResult> AnalyzeCoreAsync(IProgress<LeftoverScanProgress>? progress, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var rules = _loadRules();
        // Both providers are refreshed before InstalledSnapshot.From reads them.
        _programs.Refresh();
        _appx.Refresh();

        var extras = ExtraInstallSources.ReadAll(_extras);
        var snapshot = InstalledSnapshot.From(_programs, _appx, extras.Installs);
        // From combines only the two providers' Complete flags, so an incomplete extra source must
        // clear the flag here.
        if (!extras.Complete)
        {
            snapshot = snapshot with { Complete = false };
        }
        ct.ThrowIfCancellationRequested();

        var scan = await _scanner(rules).ScanAsync(progress, ct);

        var detector = new OrphanDetector(rules);
        // One timestamp serves Analyze and every later Explain, so their verdicts agree.
        var now = _now();
        var candidates = detector.Analyze(scan.Folders, snapshot, now);
        // This is a second pass that explains each folder again, only to count the Associated
        // verdicts.
        var associated = scan.Folders.Count(f => detector.Explain(f, snapshot, now).Verdict == FolderVerdict.Associated);

        var folders = new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in scan.Folders)
        {
            // Keys ignore case, and a repeated path keeps the last folder.
            folders[folder.Path] = folder;
        }
        // The lock exists because Explain can run on another thread while this task replaces
        // _last.
        lock (_lock)
        {
            _last = (detector, snapshot, folders, now);
        }

        // Warnings from all three sources are merged, and Distinct drops repeats.
        var warnings = _programs.Warnings.Concat(_appx.Warnings).Concat(extras.Warnings).Distinct().ToList();
        return new LeftoverResult(candidates, scan.Folders.Count, associated, snapshot.Complete, scan.Notes, warnings)
        {
            Folders = folders,
            UninspectedProcesses = scan.UninspectedProcesses,
            InfoNotes = extras.Notes
        };
    }

    /// <summary>Explication d'un dossier analysé lors du dernier scan, ou <c>null</c> s'il n'en fait pas partie.</summary>
    public FolderExplanation? Explain(string path)
    {
        lock (_lock)
        {
            // Trailing backslashes are trimmed, so "C:\x\" finds the folder stored as "C:\x".
            if (_last is not { } last || !last.Folders.TryGetValue(path.TrimEnd('\\'), out var folder))
            {
                return null;
            }
            return last.Detector.Explain(folder, last.Snapshot, last.Now);
        }
    }
}
