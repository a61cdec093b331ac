using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;
using Lanvaria.Tests.History;

namespace Lanvaria.Tests.Shell;

/// <summary>
/// A CleaningSession joined as App.BuildServices joins it, with stand-ins for the cache engine
/// (<see cref="ICleaningBootstrap"/>, <see cref="ICacheScanService"/>, <see cref="ICleanRunner"/>) and
/// for the elevated helper (<see cref="IElevatedCleanRunner"/>). Its one finding needs the administrator
/// mode, so confirming it runs the elevated step, which lasts until <see cref="Finish"/>, or until the
/// clean is cancelled when <c>honoursCancel</c> is set.
/// </summary>
internal sealed class CleanInProgress : ICleaningBootstrap, ICacheScanService, ICleanRunner, IElevatedCleanRunner
{
    private const string Folder = @"C:\Windows\Temp";
    private static readonly CacheRule Rule = new("windows-temp", "Temp de Windows", "Système", [@"%WINDIR%\Temp"], "",
        RiskLevel.Safe, true, "", [], null, RequiresAdmin: true, PermanentDeleteAllowed: true, RuleMode.Contents);

    private readonly TaskCompletionSource<ElevatedResult> _child = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly bool _honoursCancel;

    public CleanInProgress(bool honoursCancel)
    {
        _honoursCancel = honoursCancel;
        Session = new CleaningSession(this, this,
            new ShellRecycleBinEmptier(new RecycleBinCleaner(new ShellRecycleBin(), new JournalRepository(new LanvariaDb("")))),
            new ProcessCloser(), new InlineDispatcher());
    }

    public CleaningSession Session { get; }

    /// <summary>Scans, selects the finding, opens the preview and confirms it: the clean is then running.</summary>
    public async Task<Task<CleanOutcome>> StartAsync()
    {
        await Session.ScanCachesAsync();
        Session.SetSelected(Rule.Id, true);
        var dialog = await Session.OpenPreviewAsync(new ShellLog());
        dialog!.ConfirmCommand.Execute(null);
        return dialog.Execution!;
    }

    /// <summary>The elevated helper returns its report.</summary>
    public void Finish() => _child.TrySetResult(new ElevatedResult(true, null, new CleanReport(4_096, 0, 0, 0, [])));

    public CleaningSetup Load() => new([Rule], null, null, null, this, this, new Dictionary<string, CacheRule> { [Rule.Id] = Rule });

    public Task<IReadOnlyList<CacheFinding>> ScanAsync(IReadOnlyList<CacheRule> rules, IProgress<CacheScanProgress>? progress, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<CacheFinding>>([new CacheFinding(Rule, [new CacheTarget(Folder, true, 4_096, 4_000, 3, false)], [], [])]);

    public IReadOnlyList<string> LastScanNotes => [];

    public CacheSelection BuildSelection(IEnumerable<CacheFinding> selected, bool permanentRequested) =>
        new(null!, null!, DeleteMethod.Permanent,
            new AdminCleanRequest([Rule.Id], [Folder], 4_096, [new CleanItem(Folder, true, 4_096, true)]), [], [], [], 4_096, []);

    public Task<CleanReport> ExecuteAsync(CleanPlan plan, IProgress<double>? progress, CancellationToken ct)
        => throw new InvalidOperationException("Cette sélection n'a que l'étape administrateur.");

    public Task? PendingExit { get; private set; }

    public Task<ElevatedResult> RunCleanAsync(CleanRequest request, string title, long estimatedBytes, CancellationToken ct)
    {
        PendingExit = _child.Task;
        if (_honoursCancel) ct.Register(() => _child.TrySetCanceled(ct));
        return _child.Task;
    }
}
