using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanvaria.App.Services;
using Lanvaria.Core.Common;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Storage;
using Wpf.Ui.Controls;

namespace Lanvaria.App.ViewModels;

/// <summary>Top level screen: drive cards, the "Analyser" button, history warning and recoverable stats built
/// from whatever recoverable source is plugged in (the constructor argument, resolved from the container).</summary>
public sealed partial class DashboardViewModel : ScanAwareViewModel
{
    private readonly ScanRepository _scans;
    private readonly IReadOnlyList<IRecoverableSource> _sources;

    /// <summary>The session's drive list the cards were built from; a new list reference means the cards are rebuilt.</summary>
    private IReadOnlyList<DriveCard>? _shownDrives;

    public ObservableCollection<DriveCardViewModel> Drives { get; } = [];
    public IReadOnlyList<RecoverableLineViewModel> Recoverable { get; }
    [ObservableProperty] private bool _isHistoryWarningOpen;
    public string HistoryWarning { get; private set; } = "";
    public bool HasRecoverableSources => _sources.Count > 0;
    public bool HasRecoverableValues => _sources.Any(IsMeasured);

    public DashboardViewModel(
        ScanSession session,
        ScanRepository scans,
        IEnumerable<IRecoverableSource> sources,
        HistoryStatus history,
        IUiDispatcher ui,
        GlobalAnalysis? analysis = null) : base(session, ui)
    {
        _scans = scans;
        // Copied once so Count and Any can be re-evaluated on every refresh without enumerating
        // the container's sequence again.
        _sources = [.. sources];
        // With no runner from the container, the pass wraps the session's own disk scan as its
        // single step, so "Analyser" still works.
        _analysis = analysis ?? new GlobalAnalysis([[GlobalAnalysis.ForDiskScan(session)]], () => false);
        // Posted rather than called directly, so the bound properties and the command state change
        // on the UI dispatcher.
        _analysis.StateChanged += (_, _) => Ui.Post(SyncAnalysis);
        Recoverable =
        [
            new(RiskLevel.Safe),
            new(RiskLevel.Decide),
            new(RiskLevel.Risky),
        ];
        foreach (var source in _sources)
        {
            source.Changed += (_, _) => Ui.Post(UpdateRecoverable);
        }
        // Cards switch to per-root progress/results while the scan works.
        Session.ProgressChanged += (_, _) => UpdateProgress();

        if (!Session.HistoryAvailable)
        {
            // Scans still work, they just won't be saved: say it here and now.
            HistoryWarning =
                "Historique indisponible : la base locale n'a pas pu être ouverte. "
                + "Les analyses fonctionnent, mais ne sont pas enregistrées. Relance Lanvaria pour réessayer.";
            IsHistoryWarningOpen = true;
        }

        // Fills the three lines once at startup; until then they would show nothing instead of "-"
        // or a total.
        UpdateRecoverable();
    }

    // ---- "Analyser" the whole drive -------

    /// <summary>The <see cref="GlobalAnalysis"/> runner passed by DI, or a disk-scan-only one when none is given.
    /// </summary>
    private readonly GlobalAnalysis _analysis;

    /// <summary>The report already turned into a persistent banner. Kept so closing the banner doesn't bring it back.</summary>
    private GlobalAnalysisReport? _shownReport;

    public bool IsAnalyzingAll => _analysis.IsRunning;
    public string AnalysisProgressText => _analysis.ProgressText;
    /// <summary>0-100.</summary>
    public double AnalysisProgressPercent => _analysis.ProgressPercent;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnalysisSummaryOpen))]
    private string? _analysisSummary;

    [ObservableProperty]
    private InfoBarSeverity _analysisSummarySeverity;

    /// <summary>Bound by the banner's InfoBar: open while there is a summary; closing it clears the summary.</summary>
    public bool IsAnalysisSummaryOpen
    {
        get => AnalysisSummary != null;
        set
        {
            if (!value)
            {
                AnalysisSummary = null;
            }
        }
    }

    /// <summary>Footer button: "Analyser" starts the pass, "Annuler" stops the running pass or scan.
    /// </summary>
    public override string ScanButtonText =>
        IsFinishing ? "Enregistrement…" : IsScanning || IsAnalyzingAll ? "Annuler" : "Analyser";

    protected override void OnScanToggle()
    {
        // The runner is checked before the session because the pass drives the session's scan:
        // cancelling the runner stops the whole pass, not just its current disk step.
        if (_analysis.IsRunning)
        {
            _analysis.Cancel();
        }
        else if (Session.IsScanning)
        {
            Session.Cancel();
        }
        else
        {
            // Fire-and-forget is acceptable only because StartAnalysisAsync catches every
            // exception itself.
            _ = StartAnalysisAsync();
        }
    }

    /// <summary>Ctrl+R: launch the analysis. No-op while anything runs or while scans are saving (the same guard
    /// the button gets through IsFinishing).</summary>
    public void StartFromShortcut()
    {
        if (!_analysis.IsRunning && !Session.IsScanning && !IsFinishing)
        {
            _ = StartAnalysisAsync();
        }
    }

    /// <summary>Escape: stop whatever runs.</summary>
    public void CancelFromShortcut()
    {
        if (_analysis.IsRunning)
        {
            _analysis.Cancel();
        }
        else
        {
            Session.Cancel();
        }
    }

    /// <summary>Runs the whole pass and shows its report as a persistent banner.</summary>
    public async Task StartAnalysisAsync()
    {
        // Clears the previous banner so an old report isn't shown while a new pass runs.
        AnalysisSummary = null;
        try
        {
            await _analysis.RunAsync();
        }
        catch (Exception)
        {
            // Program bugs only: without this guard the exception would be lost in the fire-and-forget call.
            AnalysisSummarySeverity = InfoBarSeverity.Error;
            AnalysisSummary = "L'analyse s'est arrêtée à cause d'une erreur inattendue. Relance-la.";
            // _shownReport is left unchanged here, so a report the runner did publish can still
            // surface on the next sync.
            return;
        }

        // May run right after a posted StateChanged did the same work; the reference check below
        // keeps the banner from being set twice.
        SyncAnalysis();
    }

    /// <summary>Pushes the runner's state: progress + button text, then the report banner once per NEW report.</summary>
    private void SyncAnalysis()
    {
        OnPropertyChanged(nameof(IsAnalyzingAll));
        OnPropertyChanged(nameof(AnalysisProgressText));
        OnPropertyChanged(nameof(AnalysisProgressPercent));
        OnPropertyChanged(nameof(ScanButtonText));
        ScanToggleCommand.NotifyCanExecuteChanged();

        var report = _analysis.LastReport;
        // Identity, not equality: a report already shown, even one the user has closed, never
        // reopens, while any new report instance does.
        if (report != null && !ReferenceEquals(report, _shownReport))
        {
            _shownReport = report;
            // Completed with some steps not completed is a Warning, as is any end other than
            // Completed or Cancelled.
            AnalysisSummarySeverity = report.End switch
            {
                GlobalAnalysisEnd.Finished when report.NotCompleted.Count == 0 => InfoBarSeverity.Success,
                GlobalAnalysisEnd.Cancelled => InfoBarSeverity.Informational,
                _ => InfoBarSeverity.Warning,
            };
            AnalysisSummary = report.Message;
        }
    }

    /// <summary>
    /// Sources that don't implement IMeasuredSource always count; measured ones count only once
    /// their measurement is done.
    /// </summary>
    private static bool IsMeasured(IRecoverableSource s) => s is not IMeasuredSource measured || measured.IsMeasured;

    [ObservableProperty] private bool _isLoadingDrives = true;

    /// <summary>First paint straight from the drive list, then the "already scanned" lines once the history answers.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            await Session.LoadDrivesAsync();
        }
        catch (Exception)
        {
            // Placeholders stay, Analyser stays available.
            ScanError = "La liste des disques n'a pas pu être lue. Relance Lanvaria ; si ça se reproduit, redémarre le PC.";
        }

        // Runs even when the drive list failed to load, so the placeholders stop loading and the
        // cards are built from whatever the session holds.
        IsLoadingDrives = false;
        RebuildCards();
        await RefreshComparisonsAsync();
    }

    protected override void OnSessionStateChanged()
    {
        // Read before the base call updates IsScanning, so the end of a scan can be detected
        // below.
        var wasScanning = IsScanning;
        base.OnSessionStateChanged();
        // The session swapped its drive list: rebuild the cards.
        if (!ReferenceEquals(_shownDrives, Session.Drives))
        {
            RebuildCards();
        }

        foreach (var card in Drives)
        {
            card.IsScanning = IsScanning;
        }

        if (IsScanning)
        {
            UpdateProgress();
        }

        // Only the transition from scanning to idle triggers the lookup, not every state change.
        if (wasScanning && !IsScanning)
        {
            // The pass that just ended is in the DB now: the second "already scanned" line moves.
            _ = RefreshComparisonsAsync();
        }
    }

    private void RebuildCards()
    {
        _shownDrives = Session.Drives;
        // Keep the comparison lines already shown across the rebuild.
        var texts = Drives.ToDictionary(c => c.Root, c => c.ComparisonText, StringComparer.OrdinalIgnoreCase);
        Drives.Clear();
        foreach (var drive in Session.Drives)
        {
            var card = new DriveCardViewModel(drive) { IsScanning = IsScanning };
            if (texts.TryGetValue(drive.Root, out var text))
            {
                card.ComparisonText = text;
            }

            Drives.Add(card);
        }
    }

    /// <summary>"Déjà analysé" lines: one history lookup per card, off the UI thread; nothing changes when there's
    /// no history to compare with or the lookup fails.
    /// </summary>
    private async Task RefreshComparisonsAsync()
    {
        if (!Session.HistoryAvailable)
        {
            return;
        }

        // The roots are snapshotted on the UI thread; the worker never touches the
        // ObservableCollection.
        var roots = Drives.Select(c => c.Root).ToList();
        Dictionary<string, string> texts;
        try
        {
            texts = await Task.Run(
                () => roots.ToDictionary(
                    r => r,
                    r => DeltaText.Format(_scans.CompareWithPrevious(r)),
                    StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return;
        }

        // The cards are matched by root rather than by reference, because a rebuild during the
        // lookup replaces them; new roots just keep no text.
        Ui.Post(() =>
        {
            foreach (var card in Drives)
            {
                if (texts.TryGetValue(card.Root, out var text))
                {
                    card.ComparisonText = text;
                }
            }
        });
    }

    /// <summary>Syncs per-root card state to the session: finished roots show their completed tree, roots still
    /// scanning carry the progress row until their own result lands.
    /// </summary>
    private void UpdateProgress()
    {
        foreach (var card in Drives)
        {
            // A root with no progress entry yet passes null.
            var progress = Session.Progress.TryGetValue(card.Root, out var p) ? p : null;
            if (Session.IsRootCompleted(card.Root))
            {
                // Stays null when no result has that root, for instance before the tree lands.
                var files = Session.Results.FirstOrDefault(r =>
                    string.Equals(r.Root, card.Root, StringComparison.OrdinalIgnoreCase))?.Tree.FileCount;
                card.ShowProgress(progress, completed: true, files);
            }
            else
            {
                card.ShowProgress(progress, completed: false, null);
            }
        }
    }

    private void UpdateRecoverable()
    {
        var measured = _sources.Where(IsMeasured).ToList();
        foreach (var line in Recoverable)
        {
            // "-" means no source is measured, which is distinct from a zero total. Negative byte
            // counts add as 0: sources at 300 Mo and -5 give 300 Mo.
            line.Text = measured.Count == 0
                ? "-"
                : ByteFormat.Format(measured.Where(s => s.Risk == line.Level).Sum(s => Math.Max(0, s.Bytes)));

            var hints = measured
                .Where(s => s.Risk == line.Level && s.Hint != null && s.Bytes > 0)
                .Select(s => "dont " + ByteFormat.Format(s.Bytes) + " " + s.Hint)
                .ToList();
            line.Hint = hints.Count == 0 ? null : string.Join(" ; ", hints);
        }

        // Derived from the sources, so it is raised by hand after each update.
        OnPropertyChanged(nameof(HasRecoverableValues));
    }
}
