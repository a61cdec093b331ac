/*
 * Runs the cache cleaning workflow on the UI thread. The rules and path guard are loaded once. A
 * cache scan turns the rules into findings and a checkbox selection that survives rescans. A
 * selection, a finding set or a file-search result then becomes a preview dialog, and confirming
 * it runs the cleaning steps one after another. Each preview gets a single-use ticket, and any new
 * preview, selection change, scan or discard replaces or clears the current ticket, so an older
 * dialog can no longer delete anything. Duplicate, archive, installer and leftover searches each
 * follow a Begin/Complete pattern that hands out a token. A preview opened from a token acts only
 * while that token is still the latest one and no search is running. For the three file searches,
 * no disk scan may have happened since either. After a cache clean (not a plan clean), a new scan
 * starts unless the app is shutting down.
 */
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Files;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Software;
using System.IO;
using Lanvaria.App.ViewModels;
using System.Text.RegularExpressions;
using CleanConfirmViewModel = Lanvaria.App.ViewModels.CleanConfirmViewModel;

namespace Lanvaria.App.Services;

/// <summary>
/// État partagé du nettoyage de caches : règles, garde de chemins, analyse, sélection, exécution.
/// Toutes les méthodes et tous les membres doivent être appelés
/// depuis le thread UI ; le travail lent passe par <see cref="Task.Run(System.Action)"/>, auquel
/// le <see cref="SynchronizationContext"/> redonne la main sur ce même thread.
/// </summary>
public sealed class CleaningSession
{
    /// <summary>
    /// Set as ScanError when ExecuteAsync receives a ticket that is unused or no longer current; in
    /// that case no step runs.
    /// </summary>
    public const string StaleConfirmation = "La sélection a changé depuis la simulation : rien n'a été supprimé. Relance « Nettoyer… ».";

    /// <summary>
    /// Supplies the full setup; its Load runs once, on a worker thread, in InitializeCoreAsync.
    /// </summary>
    private readonly ICleaningBootstrap _bootstrap;
    /// <summary>
    /// Runs the admin step in a separate elevated process; its PendingExit task backs
    /// ElevatedChildRunning and WhenElevatedExitedAsync.
    /// </summary>
    private readonly IElevatedCleanRunner _elevated;
    private readonly IRecycleBinEmptier _bin;
    /// <summary>
    /// Asks a process to close and lists which of the given names are still running; used only by
    /// CloseProcessAsync.
    /// </summary>
    private readonly IProcessCloser _closer;
    /// <summary>
    /// Brings progress reports back to the UI thread, because scanners and cleaners may report from
    /// any thread.
    /// </summary>
    private readonly IUiDispatcher _ui;
    /// <summary>
    /// Wait between asking a process to close and checking whether it is still running.
    /// </summary>
    private readonly TimeSpan _probeDelay;
    private static readonly TimeSpan DefaultProbeDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Holds the first InitializeCoreAsync task, so every caller awaits the same single load.
    /// </summary>
    private Task? _init;

    /// <summary>
    /// Empty placeholder used until initialization replaces it. On a failed load,
    /// InitializeCoreAsync derives its setup from this value with only GuardError set, so the
    /// session then reports itself unavailable.
    /// </summary>
    private CleaningSetup _setup = new(Array.Empty<CacheRule>(), null, null, null, null, null,
        new Dictionary<string, CacheRule>());
    /// <summary>Les résultats de la dernière analyse, dans l'ordre des règles.</summary>
    public IReadOnlyList<CacheFinding> Findings { get;  private set; } = Array.Empty<CacheFinding>();
    /// <summary>Les remarques propres à la dernière analyse.</summary>
    public IReadOnlyList<string> ScanNotes { get;  private set; } = Array.Empty<string>();
    /// <summary>Le mode administrateur ne vaut que pour les règles intégrées telles qu'elles ont été lues.</summary>
    public const string AdminUnavailable = "Mode administrateur indisponible : les règles intégrées n'ont pas pu être chargées.";

    /// <summary>
    /// Describe picks this note when an excluded admin rule's id exists among the embedded rules
    /// but its definition differs.
    /// </summary>
    public const string ModifiedAdminRule = "Règle intégrée modifiée : elle n'est pas exécutée en mode administrateur. Rétablis-la pour l'utiliser.";
    /// <summary>
    /// Describe picks this note when the excluded admin rule's id is not among the embedded rules
    /// at all.
    /// </summary>
    public const string UserAddedAdminRule = "Règle ajoutée par toi : elle n'est pas exécutée en mode administrateur.";

    /// <summary>
    /// Kind and title passed into the duplicate PlanSpec; the archive constants below play the same
    /// role for archive previews.
    /// </summary>
    public const string DuplicateKind = "doublons";
    public const string DuplicateTitle = "Doublons";
    public const string ArchiveKind = "archives";
    public const string ArchiveTitle = "Archives déjà extraites";
    public const string InstallerTitle = "Vieux installeurs";
    /// <summary>
    /// Returned by the duplicate, archive and installer checks once the token behind a preview is
    /// no longer current, so the item is refused.
    /// </summary>
    public const string StaleSearch = "La recherche qui a proposé ce fichier n'est plus la dernière (nouvelle recherche ou nouvelle analyse) : laissé en place.";
    /// <summary>
    /// Returned when a path in a file-search preview was not proposed by the search behind the
    /// token.
    /// </summary>
    public const string NotFromFileSearch = "Pas issu de la recherche en cours : laissé de côté.";
    /// <summary>
    /// Recycle explanation for installer previews; duplicate and archive previews pass their own
    /// longer texts that add their grouping rule.
    /// </summary>
    private const string FileRecycleText = "Chaque fichier part à la corbeille : récupérable tant que tu ne la vides pas. L'espace n'est libéré qu'une fois la corbeille vidée.";

    public const string LeftoverKind = "restes";
    public const string LeftoverTitle = "Restes de logiciels";
    /// <summary>
    /// Refusal used whenever a check throws (Recheck, CheckLeftover), so a failed check leaves the
    /// item in place instead of deleting it.
    /// </summary>
    public const string RecheckFailed = "Vérification impossible juste avant la suppression : laissé en place.";
    public const string NotFromScan = "N'est pas un dossier proposé par la dernière recherche des restes : laissé de côté.";
    /// <summary>
    /// Default reason when no leftover check is supplied and the caller passes no reason of its
    /// own.
    /// </summary>
    public const string LeftoverUnavailable = "Suppression des restes indisponible : les règles des restes (rules\\orphans.json) n'ont pas pu être lues. Corrige le fichier (ou supprime-le pour retrouver la version d'origine) puis relance Lanvaria.";

    /// <summary>
    /// Only the first five dependencies are required. A missing leftoverCheck disables leftover
    /// deletion, and a null closeProbeDelay falls back to two seconds.
    /// </summary>
    public CleaningSession(ICleaningBootstrap bootstrap, IElevatedCleanRunner elevated, IRecycleBinEmptier bin,
        IProcessCloser closer, IUiDispatcher ui, TimeSpan? closeProbeDelay = null,
        LeftoverDeletionCheck? leftoverCheck = null, string? leftoverUnavailable = null)
    {
        _leftoverCheck = leftoverCheck;
        // With a leftover check present, the unavailable reason is always null, whatever text was
        // passed. Without one, it is the passed text or the default LeftoverUnavailable.
        _leftoverUnavailable = leftoverCheck is not null ? null : leftoverUnavailable ?? LeftoverUnavailable;
        _bootstrap = bootstrap;
        _elevated = elevated;
        _bin = bin;
        _closer = closer;
        _ui = ui;
        // Example: passing TimeSpan.Zero makes CloseProcessAsync check running processes right
        // after the close request.
        _probeDelay = closeProbeDelay ?? DefaultProbeDelay;
    }

    /// <summary>
    /// Set once at the end of InitializeCoreAsync, even when loading failed; from then on
    /// UnavailableReason carries the failure.
    /// </summary>
    public bool IsInitialized { get; private set; }

    public IReadOnlyList<CacheRule> Rules => _setup.Rules;

    public string? RulesError => _setup.RulesError;

    public string? GuardError => _setup.GuardError;

    public bool IsDemoRules => _setup.IsDemoRules;

    /// <summary>
    /// The guard error is shown before the rules error when both exist.
    /// </summary>
    public string? UnavailableReason => GuardError ?? RulesError;

    /// <summary>
    /// Gates cache scanning, selection and cache previews; file-search and leftover plans use
    /// CanRunPlans instead.
    /// </summary>
    public bool CanClean => IsInitialized && UnavailableReason is null && _setup.Scanner is not null && _setup.Cleaner is not null;

    /// <summary>
    /// Non-null only after initialization, with no general unavailable reason, and with the
    /// embedded rules missing. A more general error therefore hides this admin-specific one.
    /// </summary>
    public string? AdminUnavailableReason => !IsInitialized || UnavailableReason is not null || _setup.EmbeddedRules is not null
        ? null
        : AdminUnavailable;

    /// <summary>
    /// Token sources exist only while their work runs; the finally blocks reset them to null before
    /// disposing them.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    private CancellationTokenSource? _cleanCts;
    /// <summary>
    /// The one ticket that may still confirm; identity is compared, so a rebuilt preview with the
    /// same content still needs its own new ticket.
    /// </summary>
    private Ticket? _currentTicket;
    /// <summary>
    /// Outcome of the last cache clean, kept even after LastOutcome is dismissed.
    /// OpenTooLargePreviewAsync accepts only this exact instance.
    /// </summary>
    private CleanOutcome? _issuedCacheOutcome;
    /// <summary>
    /// Last started execution, read by the shutdown drain and WhenIdleAsync; it is not cleared when
    /// finished.
    /// </summary>
    private Task<CleanOutcome?>? _executing;
    /// <summary>
    /// Set by CancelAndDrainAsync. It blocks new scans and the rescan that normally follows a cache
    /// clean.
    /// </summary>
    private bool _shuttingDown;

    /// <summary>Le suivi de l'analyse en cours, ou null.</summary>
    public CacheScanProgress? ScanProgress { get; private set; }

    /// <summary>Le message d'erreur à montrer (analyse interrompue ou confirmation périmée), ou null.</summary>
    public string? ScanError { get; private set; }

    /// <summary>
    /// While true, SetSelected still works, but cache previews, plan previews and confirmations
    /// refuse to proceed.
    /// </summary>
    public bool IsScanning { get; private set; }

    /// <summary>
    /// Checked rule ids, compared ordinally, so ids that differ only in case are distinct.
    /// </summary>
    private readonly HashSet<string> _selected = new(StringComparer.Ordinal);

    /// <summary>Les cases cochées à la main sont mémorisées : le choix automatique ne les écrase jamais.</summary>
    private readonly Dictionary<string, bool> _choices = new(StringComparer.Ordinal);
    /// <summary>
    /// Exposes the live set, not a copy; it changes after each scan and each SetSelected call.
    /// </summary>
    public IReadOnlySet<string> Selected => _selected;

    /// <summary>
    /// True from the start of ExecuteAsync until its step loop ends. While true, selection changes,
    /// scans and new previews are ignored.
    /// </summary>
    public bool IsCleaning { get; private set; }

    /// <summary>
    /// Cached remark plus a separate flag, because a computed null remark is valid and must not
    /// trigger a recomputation.
    /// </summary>
    private string? _installRemark;
    private bool _installRemarkComputed;

    /// <summary>La mention d'installation de l'app, calculée une fois et mise en cache.</summary>
    private string? InstallRemark()
    {
        if (!_installRemarkComputed)
        {
            // BaseDirectory is read on the first call only, so an init-time override must be in
            // place before any dialog opens.
            _installRemark = InstallLocation.RemarkFor(BaseDirectory, null);
            _installRemarkComputed = true;
        }

        return _installRemark;
    }

    /// <summary>Fraction du nettoyage en cours, dans 0..1 — 0 tant que rien n'a commencé.</summary>
    public double CleanProgress { get; private set; }

    /// <summary>Phrase d'étape du nettoyage en cours, prête pour l'affichage.</summary>
    public string? CleanStage { get; private set; }

    /// <summary>La nature de l'étape en cours, ou null.</summary>
    public CleanPartKind? CurrentPart { get; private set; }

    /// <summary>Le rapport du dernier nettoyage de caches, ou null s'il a été fermé.</summary>
    public CleanOutcome? LastOutcome { get; private set; }

    /// <summary>L'estimation de la sélection, mise à jour à chaque modification — null tant qu'elle n'existe pas pour le brouillon courant.</summary>
    public long? SelectionPreviewTotal { get; private set; }

    /// <summary>
    /// Unchecking a known row is always accepted. Checking one is accepted only if the row is
    /// selectable. Calls during a clean or for unknown ids do nothing.
    /// </summary>
    public void SetSelected(string ruleId, bool selected)
    {
        if (IsCleaning)
        {
            return;
        }

        // The id is looked up in the current Findings, so ids from an older scan that are no
        // longer listed are ignored.
        var finding = Findings.FirstOrDefault(f => f.Rule.Id == ruleId);
        if (finding is null || (selected && !IsSelectable(finding)))
        {
            return;
        }

        // The manual choice is stored even when the set does not change, so it overrides the
        // default selection on every later scan.
        _choices[ruleId] = selected;
        // Add/Remove return false when nothing changes, and then the preview and ticket stay
        // valid. Example: checking an already checked row leaves an open dialog able to confirm.
        if (!(selected ? _selected.Add(ruleId) : _selected.Remove(ruleId)))
        {
            return;
        }

        // Any real change voids the current ticket, so a dialog opened for the previous selection
        // can no longer clean.
        InvalidatePreview();
        Raise(StateChanged);
    }

    /// <summary>Les constatations cochées, dans l'ordre de la liste.</summary>
    public IReadOnlyList<CacheFinding> SelectedFindings() =>
        Findings.Where(f => _selected.Contains(f.Rule.Id)).ToList();

    /// <summary>
    /// Raised after nearly every change of visible state, synchronously on the calling thread.
    /// </summary>
    public event EventHandler? StateChanged;
    /// <summary>
    /// Raised after every execution, whether it was a cache clean or a plan clean.
    /// </summary>
    public event EventHandler? Cleaned;

    /// <summary>Levé à la fin de chaque analyse.</summary>
    public event EventHandler? FindingsChanged;

    /// <summary>Le risque applicable à cette constatation : une règle « outil externe » compte toujours comme risque modéré.</summary>
    public static RiskLevel EffectiveRisk(CacheFinding f) =>
        f.Rule.Mode == RuleMode.RecycleBin ? RiskLevel.Decide : f.Rule.Risk;

    /// <summary>La taille occupée sur disque par la constatation.</summary>
    public static long Size(CacheFinding f) => f.SizeOnDisk;

    /// <summary>Une règle outil dont au moins une cible lisible contient quelque chose.</summary>
    public static bool HasBinContent(CacheFinding f) =>
        f.Rule.Mode == RuleMode.RecycleBin
        && f.Targets.Any(t => t.Refusal is null && !t.Unreadable && !t.AccessDenied
            && (t.SizeOnDisk > 0 || t.FileCount > 0));

    /// <summary>Une ligne peut-elle être cochée ?</summary>
    public bool IsSelectable(CacheFinding f) =>
        CanClean && f.Rule.Mode != RuleMode.InfoOnly
        && (f.IsCleanable || HasBinContent(f))
        && (!f.Rule.RequiresAdmin || _setup.EmbeddedRules is not null);

    /// <summary>La sélection de départ : seules les règles sans risque, sans élévation, sans processus en cours et nettoyables.</summary>
    public static bool IsDefaultSelected(CacheFinding f) =>
        f.Rule.Mode is RuleMode.Contents or RuleMode.Folder
        && f.Rule.Risk == RiskLevel.Safe
        && !f.Rule.RequiresAdmin
        && f.RunningProcesses.Count == 0
        && f.IsCleanable;

    /// <summary>Les octets récupérables pour un niveau de risque.</summary>
    public long Recoverable(RiskLevel risk) =>
        Saturating.Sum(Findings.Where(f => (f.IsCleanable || HasBinContent(f)) && EffectiveRisk(f) == risk).Select(Size));

    /// <summary>L'estimation est toujours celle du brouillon courant : dès qu'il change, elle ne vaut plus rien.</summary>
    private void InvalidatePreview()
    {
        // Clearing the ticket makes IsCurrent fail its reference check for any open dialog.
        _currentTicket = null;
        SelectionPreviewTotal = null;
    }

    /// <summary>Charge les règles et la garde de chemins, une fois. Idempotent.</summary>
    public Task InitializeAsync() => _init ??= InitializeCoreAsync();

    /// <summary>
    /// The load runs on a worker thread. Per the class contract, the continuation resumes on the UI
    /// thread, where _setup and IsInitialized are written.
    /// </summary>
    private async Task InitializeCoreAsync()
    {
        CleaningSetup setup;
        try
        {
            setup = await Task.Run(_bootstrap.Load);
        }
        catch
        {
            // Any exception from Load keeps the placeholder setup with only GuardError set, which
            // keeps CanClean and CanRunPlans false.
            setup = _setup with
            {
                GuardError = "Nettoyage indisponible : impossible d'établir la liste des dossiers protégés.",
            };
        }

        _setup = setup;
        // Marked initialized even after a failure, so the reasons above become visible instead of
        // waiting forever.
        IsInitialized = true;
        Raise(StateChanged);
    }

    /// <summary>Analyse les règles. Sans effet si déjà en cours, si un nettoyage court ou si l'app se ferme.</summary>
    public async Task ScanCachesAsync()
    {
        // Waits for the one-time load, so a scan requested before initialization finishes waits
        // instead of being dropped.
        await InitializeAsync();
        // Returns without notice when busy, when shutting down, or when rules or guard are
        // unusable; no ScanError is set for these cases.
        if (IsScanning || IsCleaning || _shuttingDown
            || _setup.Scanner is not { } scanner
            || RulesError is not null
            || GuardError is not null)
        {
            return;
        }

        // Kept in a local, so the finally block disposes exactly this source even though _scanCts
        // is cleared.
        var cts = new CancellationTokenSource();
        _scanCts = cts;
        IsScanning = true;
        ScanError = null;
        // Old progress is dropped, so the UI does not show the previous scan's counters.
        ScanProgress = null;
        Raise(StateChanged);

        try
        {
            var rules = Rules;
            // Progress posts each report through the UI dispatcher and ignores reports that arrive
            // after the scan ended.
            var progress = new Progress(this);
            var findings = await scanner.ScanAsync(rules, progress, cts.Token);
            // Read right after the scan from the scanner's LastScanNotes, pairing these notes with
            // these findings.
            var notes = scanner.LastScanNotes;
            // Findings, notes and Generation change only on success. A cancelled or failed scan
            // keeps the previous table.
            Findings = findings;
            ScanNotes = notes;
            HasScanned = true;
            // The generation bump makes every cache preview built earlier stale, because
            // BuildAsync and IsCurrent compare generations.
            Generation++;
            InvalidatePreview();
            // The selection is rebuilt from scratch for the new findings.
            _selected.Clear();
            foreach (var finding in findings)
            {
                // A remembered manual choice wins over the default. Example: a safe rule the user
                // unchecked stays unchecked after a rescan, even though IsDefaultSelected would
                // pick it.
                if (_choices.TryGetValue(finding.Rule.Id, out var wanted)
                    ? wanted
                    : IsDefaultSelected(finding))
                {
                    // Even a wanted row is only checked if it is selectable now. The remembered
                    // choice is kept, so it applies again once the row becomes cleanable.
                    if (IsSelectable(finding))
                    {
                        _selected.Add(finding.Rule.Id);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Annulation volontaire : aucun tableau partiel n'est affiché.
        }
        catch
        {
            // Any other exception leaves Findings untouched and shows this message instead.
            ScanError = "L'analyse des caches s'est arrêtée à cause d'une erreur inattendue. Relance l'analyse.";
        }
        finally
        {
            // Runs on success, cancellation and error alike, so FindingsChanged also fires when
            // the findings did not change.
            _scanCts = null;
            cts.Dispose();
            IsScanning = false;
            Raise(StateChanged);
            Raise(FindingsChanged);
        }
    }

    /// <summary>Annule l'analyse et le nettoyage en cours, s'il y en a.</summary>
    public void Cancel()
    {
        // A source may already have been disposed by a finally block; cancelling it then is
        // ignored.
        try { _scanCts?.Cancel(); } catch (ObjectDisposedException) { }
        try { _cleanCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>Annule l'analyse seule, pas le nettoyage : le bouton « Arrêter » ne s'adresse qu'à elle.</summary>
    public void CancelCacheScan()
    {
        // Leaves _cleanCts alone, so a running clean continues.
        try { _scanCts?.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Becomes true after the first successful scan and never goes back to false.
    /// </summary>
    public bool HasScanned { get; private set; }

    /// <summary>Incrémenté à chaque analyse : un plan de nettoyage est lié à la génération où il a été construit.</summary>
    public int Generation { get; private set; }

    /// <summary>Une confirmation ne nettoie que si le plan est toujours d'actualité : même génération, analyse terminée.</summary>
    private bool IsCurrent(Ticket ticket)
    {
        // Only the ticket last issued counts, and nothing confirms while a clean runs.
        if (!ReferenceEquals(ticket, _currentTicket) || IsCleaning)
        {
            return false;
        }

        // Plan tickets are judged by CanRunPlans and the spec's own IsCurrent callback. Cache
        // tickets are judged by generation and CanClean. Example: a cache preview built at
        // generation 4 fails after a rescan moves Generation to 5.
        return ticket.Preview.Plan is { } planSpec
            ? CanRunPlans && !IsScanning && StillValid(planSpec)
            : ticket.Preview.Generation == Generation && !IsScanning && CanClean;
    }

    /// <summary>Nouvel aperçu, nouveau ticket : l'ancienne confirmation ne nettoie plus rien.</summary>
    private Ticket Issue(CleanPreview preview)
    {
        // Issuing replaces the current ticket, so any previous dialog's ticket stops being
        // current.
        var ticket = new Ticket(preview);
        _currentTicket = ticket;
        // Only selection previews publish an estimate; other kinds leave SelectionPreviewTotal
        // unchanged.
        if (preview.Kind == PreviewKind.Selection)
        {
            SelectionPreviewTotal = preview.Selection.TotalEstimatedBytes;
        }

        return ticket;
    }

    /// <summary>Composition commune à toute simulation.</summary>
    private CleanConfirmViewModel OpenDialog(CleanPreview preview, IShellActions shell)
    {
        // The holder lets the dialog's callbacks always reach the ticket issued last, after one or
        // more rebuilds.
        var holder = new TicketHolder(Issue(preview));
        Raise(StateChanged);

        // The dialog gets three callbacks: rebuild (for example, when switching to permanent
        // deletion), confirm and discard.
        var link = new DialogLink(
            async permanent =>
            {
                // Returns null when the holder's ticket was replaced elsewhere or the rebuilt
                // preview is stale; the dialog then gets null.
                var rebuilt = await RebuildCoreAsync(holder.Ticket, permanent);
                if (rebuilt is null)
                {
                    return null;
                }

                // Each rebuild issues a new ticket, so a confirm must use the rebuilt preview.
                holder.Ticket = Issue(rebuilt);
                Raise(StateChanged);
                return rebuilt;
            },
            () => Confirm(holder.Ticket),
            () => Discard(holder.Ticket));

        // CloseProcessAsync lets the dialog ask listed processes to close; the install remark is
        // computed once and then reused.
        return new CleanConfirmViewModel(preview, link, shell, CloseProcessAsync, InstallRemark());
    }

    /// <summary>Confirme un ticket : un seul nettoyage par ticket (<see cref="Ticket.Used"/>), et
    /// seulement s'il est toujours d'actualité (<see cref="IsCurrent"/>) — sinon rien n'est supprimé.
    /// <see cref="ConfirmAttempt.Task"/> est null tant que la confirmation a été refusée.</summary>
    private ConfirmAttempt Confirm(Ticket ticket)
    {
        // A ticket confirms at most once; a second confirm only returns this message.
        if (ticket.Used)
        {
            return new ConfirmAttempt(null, "Cette simulation a déjà été confirmée.");
        }

        // Rejected confirmations delete nothing and return a null task with the reason text.
        if (!IsCurrent(ticket))
        {
            return new ConfirmAttempt(null, "Cette simulation n'est plus valable (nouvelle analyse, option ou sélection changée) : rien n'a été supprimé. Relance la simulation.");
        }

        // Used is set before ExecuteAsync, which checks it again together with IsCurrent.
        ticket.Used = true;
        return new ConfirmAttempt(ExecuteAsync(ticket), null);
    }

    /// <summary>Annule un ticket sans nettoyer : ferme la boîte de dialogue.</summary>
    private void Discard(Ticket ticket)
    {
        // A dialog closing with an outdated ticket must not clear the newer preview's ticket or
        // estimate.
        if (!ReferenceEquals(_currentTicket, ticket))
        {
            return;
        }

        _currentTicket = null;
        SelectionPreviewTotal = null;
        Raise(StateChanged);
    }

    /// <summary>Exécute les étapes du plan confirmé, l'une après l'autre ; une étape en échec n'arrête pas les suivantes.</summary>
    private Task<CleanOutcome?> ExecuteAsync(Ticket ticket)
    {
        // Repeats the Confirm checks. If they fail, the user sees StaleConfirmation through
        // ScanError, and the task yields null.
        if (!ticket.Used || !IsCurrent(ticket))
        {
            ScanError = StaleConfirmation;
            Raise(StateChanged);
            return Task.FromResult<CleanOutcome?>(null);
        }

        // The ticket is consumed before any step runs, so no second dialog can start a clean
        // meanwhile.
        _currentTicket = null;
        SelectionPreviewTotal = null;
        var preview = ticket.Preview;
        var sel = preview.Selection;
        // Local source, disposed in RunStepsAsync's finally block; Cancel reaches it through
        // _cleanCts.
        var cts = new CancellationTokenSource();
        _cleanCts = cts;
        IsCleaning = true;
        CleanProgress = 0;
        ScanError = null;
        Raise(StateChanged);

        // Each step carries its kind, an estimate used as its progress weight, and a runner that
        // takes the token and a progress sink.
        var steps = new List<(CleanPartKind Kind, long Estimate, Func<CancellationToken, IProgress<double>, Task<CleanPart>> Run)>();
        // Plan outcomes are not stored as LastOutcome and trigger no rescan.
        var isPlan = preview.Plan is not null;
        if (preview.Plan is { } planSpec)
        {
            // A plan preview has at most one step: its user plan sent to the recycle bin. A
            // permanent or admin plan yields no steps, and the outcome has no parts.
            var generic = sel.UserPlan;
            if (generic is not null && generic.Method == DeleteMethod.RecycleBin && !generic.RequiresAdmin)
            {
                steps.Add((CleanPartKind.Recycle, generic.TotalBytes, (ct, p) => RunPlanAsync(planSpec, generic, p, ct)));
            }
        }
        else
        {
            // Cache steps are queued in fixed order: empty the bin, recycle, recycle-only,
            // permanent, admin. The bin estimate sums only targets whose path is one of the chosen
            // drives, compared case-insensitively.
            if (sel.RecycleBinDrives.Count > 0)
            {
                var est = Saturating.Sum(preview.Findings
                    .Where(f => f.Rule.Mode == RuleMode.RecycleBin)
                    .SelectMany(f => f.Targets)
                    .Where(t => sel.RecycleBinDrives.Contains(t.Path, StringComparer.OrdinalIgnoreCase))
                    .Select(t => t.SizeOnDisk));
                steps.Add((CleanPartKind.EmptyRecycleBin, est, (ct, _) => EmptyBinAsync(sel.RecycleBinDrives, est, ct)));
            }

            // The same UserPlan feeds either the recycle step or the permanent step below,
            // depending on its Method, never both.
            var recycle = sel.UserPlan;
            if (recycle is not null && recycle.Method == DeleteMethod.RecycleBin)
            {
                steps.Add((CleanPartKind.Recycle, recycle.TotalBytes, (ct, p) => RunCleanerAsync(CleanPartKind.Recycle, recycle, p, ct)));
            }

            var recycleOnly = sel.UserPlanRecycleOnly;
            if (recycleOnly is not null)
            {
                steps.Add((CleanPartKind.RecycleOnly, recycleOnly.TotalBytes, (ct, p) => RunCleanerAsync(CleanPartKind.RecycleOnly, recycleOnly, p, ct)));
            }

            var permanent = sel.UserPlan;
            if (permanent is not null && permanent.Method == DeleteMethod.Permanent)
            {
                steps.Add((CleanPartKind.Permanent, permanent.TotalBytes, (ct, p) => RunCleanerAsync(CleanPartKind.Permanent, permanent, p, ct)));
            }

            // An admin request with no items adds no step, so no elevation prompt appears.
            var admin = sel.AdminRequest;
            if (admin is not null && admin.Items is { Count: > 0 })
            {
                steps.Add((CleanPartKind.Admin, admin.EstimatedBytes, (ct, _) => RunAdminAsync(admin, ct)));
            }
        }

        // Stored so that shutdown can wait for this run and WhenIdleAsync can observe it.
        var running = RunStepsAsync();
        _executing = running;
        return running;

        async Task<CleanPart> RunCleanerAsync(CleanPartKind kind, CleanPlan plan, IProgress<double> progress, CancellationToken ct)
        {
            // The cleaner is present here because IsCurrent required CanClean or CanRunPlans.
            var report = await _setup.Cleaner!.ExecuteAsync(plan, progress, ct);
            return new CleanPart(kind, PartState.Done, report, null, plan.TotalBytes);
        }

        async Task<CleanPart> EmptyBinAsync(IReadOnlyList<string> drives, long estimated, CancellationToken ct)
        {
            var report = await _bin.EmptyAsync(drives, ct);
            return new CleanPart(CleanPartKind.EmptyRecycleBin, PartState.Done, report, null, estimated);
        }

        async Task<CleanPart> RunAdminAsync(AdminCleanRequest admin, CancellationToken ct)
        {
            // Example: with one rule the reason reads "(1 règle)"; with three rules, "(3 règles)".
            var count = admin.RuleIds.Count;
            var reason = $"Nettoyage des caches en mode administrateur ({count} règle{(count > 1 ? "s" : "")})";
            ElevatedResult result;
            try
            {
                // If cancelled, the elevated process may already have deleted part of the items,
                // so the result is marked CancelledUnknown rather than NotRun.
                result = await _elevated.RunCleanAsync(new CleanRequest(admin.RuleIds, admin.Paths), reason, admin.EstimatedBytes, ct);
            }
            catch (OperationCanceledException)
            {
                return new CleanPart(CleanPartKind.Admin, PartState.CancelledUnknown, null, null, admin.EstimatedBytes);
            }

            // Done needs both success and a report; success without a report falls through to the
            // classification below.
            if (result.Ok && result.Report is { } report)
            {
                return new CleanPart(CleanPartKind.Admin, PartState.Done, report, null, admin.EstimatedBytes);
            }

            // The state is chosen by exact match on the error text: the elevation-refused text
            // gives Declined, the no-report text gives Unknown, and anything else gives Failed.
            var state = result.Error == "Élévation refusée"
                ? PartState.Declined
                : result.Error == "Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport."
                    ? PartState.Unknown
                    : PartState.Failed;
            return new CleanPart(CleanPartKind.Admin, state, null, result.Error, admin.EstimatedBytes);
        }

        async Task<CleanPart> RunPlanAsync(PlanSpec spec, CleanPlan plan, IProgress<double> progress, CancellationToken ct)
        {
            // The guard is present because CanRunPlans was true when the ticket was accepted.
            var guard = _setup.Guard;
            // The plan is rebuilt just before deleting. Types come from spec.Files, contents-only
            // is cleared, and items that had no refusal are checked again. BuildPlan spreads group
            // refusals, and the rebuild itself is not cancellable.
            var rechecked = await Task.Run(() => BuildPlan(guard!, spec, plan.Items.Select(i => i with
            {
                IsDirectory = !spec.Files,
                ContentsOnly = false,
                Refusal = i.Refusal ?? Recheck(spec, i.Path),
            })), CancellationToken.None);
            // When the spec has a BeforeItem hook, the cleaner calls it for each item right before
            // deleting it. A non-null return leaves that item in place.
            var before = spec.BeforeItem;
            var report = before is not null
                ? await _setup.Cleaner!.ExecuteAsync(rechecked, i => before(i.Path), progress, ct)
                : await _setup.Cleaner!.ExecuteAsync(rechecked, progress, ct);
            // The estimate is the rechecked plan's total, which may be smaller than the total
            // shown in the preview.
            return new CleanPart(CleanPartKind.Recycle, PartState.Done, report, null, rechecked.TotalBytes);
        }

        async Task<CleanOutcome?> RunStepsAsync()
        {
            var parts = new List<CleanPart>();
            // Each weight is at least 1, and so is the total, so progress never divides by zero.
            // Example: estimates 0 and 300 give weights 1 and 300, total 301.
            var total = Math.Max(1L, Saturating.Sum(steps.Select(s => Math.Max(1L, s.Estimate))));
            long done = 0;
            var cancelled = false;
            try
            {
                foreach (var step in steps)
                {
                    // After cancellation, remaining steps are recorded as NotRun with their
                    // estimates, so the outcome still lists them.
                    if (cts.IsCancellationRequested)
                    {
                        cancelled = true;
                        parts.Add(new CleanPart(step.Kind, PartState.NotRun, null, null, step.Estimate));
                        continue;
                    }

                    CleanStage = StageText(step.Kind);
                    CurrentPart = step.Kind;
                    Raise(StateChanged);
                    var weight = Math.Max(1L, step.Estimate);
                    var start = done;
                    // Maps a step's 0..1 into the whole run. Example: start 1, weight 300, total
                    // 301, and v = 0.5 give (1 + 150) / 301 ≈ 0.50.
                    var progress = new PartProgress(this, v => (start + v * weight) / total);
                    CleanPart part;
                    try
                    {
                        // An exception from a step becomes a Failed part, and the loop continues
                        // with the next step.
                        part = await step.Run(cts.Token, progress);
                    }
                    catch (Exception ex)
                    {
                        part = new CleanPart(step.Kind, PartState.Failed, null, "erreur inattendue : " + ex.Message, step.Estimate);
                    }

                    parts.Add(part);
                    // Cancellation is detected either from the report's flag or from an admin
                    // CancelledUnknown; later steps then become NotRun.
                    if ((part.Report?.Cancelled ?? false) || part.State == PartState.CancelledUnknown)
                    {
                        cancelled = true;
                    }

                    // A saturating add keeps huge estimates from wrapping to a negative sum.
                    done = Saturating.Add(done, weight);
                    CleanProgress = (double)done / total;
                    Raise(StateChanged);
                }
            }
            finally
            {
                // State resets even if something throws, so the session never stays stuck in the
                // cleaning state.
                _cleanCts = null;
                cts.Dispose();
                IsCleaning = false;
                CleanStage = null;
                CurrentPart = null;
            }

            var outcome = new CleanOutcome(preview, parts, cancelled);
            // Only cache cleans publish their outcome; plan outcomes are returned to the caller
            // only.
            if (!isPlan)
            {
                LastOutcome = _issuedCacheOutcome = outcome;
            }

            Raise(StateChanged);
            Raise(Cleaned);
            // After a cache clean, the table is rescanned to show what is left, unless the app is
            // closing.
            if (!_shuttingDown && !isPlan)
            {
                await ScanCachesAsync();
            }

            return outcome;
        }
    }

    /// <summary>
    /// The default branch covers the admin step, whose first visible phase is the elevation prompt.
    /// </summary>
    private static string StageText(CleanPartKind kind) => kind switch
    {
        CleanPartKind.EmptyRecycleBin => "Vidage de la corbeille…",
        CleanPartKind.Recycle or CleanPartKind.RecycleOnly => "Envoi à la corbeille…",
        CleanPartKind.Permanent => "Suppression définitive…",
        _ => "En attente de ta confirmation Windows (UAC)…",
    };

    /// <summary>À la fermeture : annule le nettoyage en cours et attend sa fin, au plus <paramref name="bound"/>.</summary>
    public async Task<DrainResult> CancelAndDrainAsync(TimeSpan bound)
    {
        // Set first, so a clean that ends during the wait does not start its follow-up rescan.
        _shuttingDown = true;
        var running = _executing;
        if (running is null || running.IsCompleted)
        {
            return DrainResult.Idle;
        }

        Cancel();
        // Waits at most the given bound. A clean that finishes in time reports Idle; the delay
        // itself is never cancelled.
        if (await Task.WhenAny(running, Task.Delay(bound)) == running)
        {
            return DrainResult.Idle;
        }

        // CurrentPart is still set while a step runs, telling an elevated step that outlives the
        // bound apart from a plain timeout.
        return CurrentPart.GetValueOrDefault() == CleanPartKind.Admin ? DrainResult.AdminStillRunning : DrainResult.TimedOut;
    }

    /// <summary>
    /// The continuation swallows the result and any fault, so callers can wait without handling
    /// exceptions; it runs on the default scheduler.
    /// </summary>
    public Task WhenIdleAsync() =>
        _executing?.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
        ?? Task.CompletedTask;

    /// <summary>
    /// True while the elevated child's exit task exists and has not completed.
    /// </summary>
    public bool ElevatedChildRunning => _elevated.PendingExit is { IsCompleted: false };

    public Task WhenElevatedExitedAsync() =>
        _elevated.PendingExit?.ContinueWith(_ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default)
        ?? Task.CompletedTask;

    /// <summary>Demande la fermeture d'un processus ; true s'il tourne encore (ou si rien ne permet de l'affirmer).</summary>
    public async Task<bool> CloseProcessAsync(string name)
    {
        // Denied names are never asked to close and are reported as still running.
        if (ProcessNames.IsDenied(name))
        {
            return true;
        }

        try
        {
            // Asks for the close, waits the probe delay (two seconds by default), then checks
            // again. Any exception counts as still running.
            await Task.Run(() => _closer.RequestClose(name));
            await Task.Delay(_probeDelay);
            return (await Task.Run(() => _closer.Running(new[] { name }))).Count > 0;
        }
        catch
        {
            return true;
        }
    }

    public void DismissOutcome()
    {
        LastOutcome = null;
        Raise(StateChanged);
    }

    public void DismissScanError()
    {
        ScanError = null;
        Raise(StateChanged);
    }

    /// <summary>
    /// Handlers run synchronously on the caller's thread, which by contract is the UI thread.
    /// </summary>
    private void Raise(EventHandler? handler) => handler?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Init-only. It is read lazily by InstallRemark, so changes after the first dialog opens are
    /// not seen.
    /// </summary>
    public string? BaseDirectory { get; init; } = AppContext.BaseDirectory;

    /// <summary>
    /// Scan progress may come from any thread. It is posted to the UI thread and dropped if the
    /// scan has already ended, so a late report cannot reappear after the reset.
    /// </summary>
    private sealed class Progress(CleaningSession owner) : IProgress<CacheScanProgress>
    {
        public void Report(CacheScanProgress value) => owner._ui.Post(() =>
        {
            if (!owner.IsScanning)
            {
                return;
            }

            owner.ScanProgress = value;
            owner.Raise(owner.StateChanged);
        });
    }

    /// <summary>
    /// Tickets are compared by reference; Used makes each ticket single-use.
    /// </summary>
    private sealed class Ticket(CleanPreview preview)
    {
        public CleanPreview Preview { get; } = preview;
        public bool Used { get; set; }
    }

    /// <summary>Porteur mutable du ticket en cours pour les closures de <see cref="DialogLink"/>.</summary>
    private sealed class TicketHolder(Ticket ticket) { public Ticket Ticket { get; set; } = ticket; }

    /// <summary>
    /// Maps a step's own progress into the whole run, clamped to 0..1, and drops reports that
    /// arrive after cleaning ends.
    /// </summary>
    private sealed class PartProgress(CleaningSession owner, Func<double, double> map)
        : System.IProgress<double>
    {
        public void Report(double value) => owner._ui.Post(() =>
        {
            if (!owner.IsCleaning)
            {
                return;
            }

            owner.CleanProgress = Math.Clamp(map(value), 0, 1);
            owner.Raise(owner.StateChanged);
        });
    }

    /// <summary>Incrémenté à chaque analyse du disque : les jetons de recherche de fichiers plus anciens ne valent plus.</summary>
    private int _diskGeneration;

    /// <summary>
    /// One counter shared by the duplicate, archive and installer searches, increased each time a
    /// search completes.
    /// </summary>
    private int _fileGeneration;

    /// <summary>
    /// Latest token per search; set to null when a new search begins, so older previews fail at
    /// once.
    /// </summary>
    private DuplicateSearchToken? _duplicateToken;
    private ArchiveSearchToken? _archiveToken;
    private InstallerSearchToken? _installerToken;

    /// <summary>Tant qu'une recherche tourne, ses aperçus ne peuvent pas agir.</summary>
    private bool _duplicateSearching;
    /// <summary>
    /// Like _duplicateSearching: while set, previews from that search cannot open or act.
    /// </summary>
    private bool _archiveSearching;
    private bool _installerSearching;

    /// <summary>
    /// Folder given to the installer check; null becomes an empty string.
    /// </summary>
    public string? DownloadsFolder { get; init; }

    /// <summary>
    /// Makes every existing duplicate, archive and installer token stale, because each one records
    /// the disk generation it was created under.
    /// </summary>
    public void NotifyDiskScan()
    {
        _diskGeneration++;
    }

    /// <summary>
    /// Clearing the token makes previews from the previous duplicate search fail before the new one
    /// completes.
    /// </summary>
    public void BeginDuplicateSearch()
    {
        _duplicateSearching = true;
        _duplicateToken = null;
    }

    /// <summary>
    /// For a search that ends without results; the token stays null, so nothing from it can act.
    /// </summary>
    public void EndDuplicateSearch() { _duplicateSearching = false; }

    /// <summary>La génération fichiers avance : tout aperçu issu d'un jeton antérieur ne peut plus agir.</summary>
    public DuplicateSearchToken CompleteDuplicateSearch(IReadOnlyList<IReadOnlyList<DuplicateRecord>> groups)
    {
        _duplicateSearching = false;
        // A null groups list becomes empty; the token records the new file generation and the
        // current disk generation.
        var token = new DuplicateSearchToken(++_fileGeneration, _diskGeneration, new DuplicateDeletionCheck(groups ?? Array.Empty<IReadOnlyList<DuplicateRecord>>()));
        _duplicateToken = token;
        return token;
    }

    /// <summary>
    /// A duplicate token is current only if it is the latest token, no duplicate search runs, and
    /// no disk scan happened since.
    /// </summary>
    private bool IsCurrentDuplicate(DuplicateSearchToken token)
    {
        return ReferenceEquals(token, _duplicateToken) && !_duplicateSearching && token.DiskGeneration == _diskGeneration;
    }

    /// <summary>Vérifie les doublons demandés octet par octet, puis ouvre leur aperçu ; null si la recherche n'est plus la dernière.</summary>
    public async Task<CleanConfirmViewModel?> OpenDuplicatePreviewAsync(DuplicatePreviewRequest request, IShellActions shell, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Checked before and after initialization, because the await can let a new search or disk
        // scan slip in.
        ArgumentNullException.ThrowIfNull(request);
        if (request.Token is not { } token || !IsCurrentDuplicate(token))
        {
            return null;
        }

        await InitializeAsync();
        if (!CanRunPlans || IsScanning || IsCleaning || !IsCurrentDuplicate(token))
        {
            return null;
        }

        // Blank paths are dropped, and duplicates are merged case-insensitively after
        // normalization.
        var paths = CleanPaths(request.Paths);
        DuplicateVerdict verdict;
        try
        {
            // The byte-by-byte simulation runs on a worker thread. Cancellation or any other
            // exception makes the whole preview return null.
            verdict = await Task.Run(() => token.Check.Simulate(paths, progress, ct), CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            return null;
        }

        // The verdict's list of non-identical files is stored on the token before the staleness
        // check below.
        token.NotIdentical = verdict.NotIdentical;
        // Checked again after the simulation, since the search may have been replaced while it
        // ran.
        if (ct.IsCancellationRequested || !IsCurrentDuplicate(token))
        {
            return null;
        }

        var items = paths.Select(p =>
        {
            // The size comes from the recorded group entry with the same normalized path, or 0 if
            // none matches.
            var size = token.Check.GroupOf(p).FirstOrDefault(r => string.Equals(r.Path, NormalizeLeftoverPath(p), StringComparison.OrdinalIgnoreCase))?.Size ?? 0;
            var kept = verdict.KeptCopy(p);
            var warning = verdict.Warning(p);
            // The secondary line names the copy that stays in place, and the verdict's warning, if
            // any, becomes the only item warning.
            return new PlanDisplayItem(p, size, kept is null ? null : $"Identique, octet par octet, à {kept} (conservé)", warning is null ? Array.Empty<string>() : new[] { warning }, false, false, false);
        }).ToList();

        // The plan check returns the stale-search text first, then the not-proposed text, then the
        // verdict's refusal. BeforeItem checks again right before each file is deleted.
        var spec = new PlanSpec(DuplicateKind, DuplicateTitle, "fichier", items,
            path => IsCurrentDuplicate(token)
                ? token.Check.IsProposed(path) ? verdict.Refusal(path) : NotFromFileSearch
                : StaleSearch, () => IsCurrentDuplicate(token))
        { Files = true, BeforeItem = path => !IsCurrentDuplicate(token) ? StaleSearch : token.Check.BeforeDelete(verdict, path), RecycleExplanation = "Chaque fichier part à la corbeille : récupérable tant que tu ne la vides pas. L'espace n'est libéré qu'une fois la corbeille vidée. Au moins un exemplaire de chaque groupe reste en place." };
        return await OpenPlanPreviewCoreAsync(spec, shell);
    }

    public void BeginArchiveAnalysis()
    {
        _archiveSearching = true;
        _archiveToken = null;
    }

    public void EndArchiveAnalysis() { _archiveSearching = false; }

    /// <summary>Arme les archives trouvées : seules les parties vues par l'analyse sont reconnues.</summary>
    public ArchiveSearchToken CompleteArchiveAnalysis(IReadOnlyList<ArchiveFinding> findings, IReadOnlyList<FileEntry> scannedParts, ArchiveScope? scope)
    {
        // Only parts the analysis listed are known to the check; blank paths are skipped, and the
        // first entry wins for duplicate normalized paths.
        _archiveSearching = false;
        var seen = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in scannedParts ?? Array.Empty<FileEntry>())
        {
            if (!string.IsNullOrWhiteSpace(entry.FullPath))
            {
                seen.TryAdd(NormalizeLeftoverPath(entry.FullPath), entry);
            }
        }

        // Unseen parts resolve to null. Without a scope, the current user's scope is used.
        var check = new ArchiveDeletionCheck(findings ?? Array.Empty<ArchiveFinding>(),
            p => seen.TryGetValue(NormalizeLeftoverPath(p), out var entry) ? entry : default(FileEntry?),
            scope ?? ArchiveScope.ForCurrentUser(null));
        // The token keeps its own copy of the findings list.
        var token = new ArchiveSearchToken(++_fileGeneration, _diskGeneration, check, (findings ?? Array.Empty<ArchiveFinding>()).ToList());
        _archiveToken = token;
        return token;
    }

    private bool IsCurrentArchive(ArchiveSearchToken token)
    {
        return ReferenceEquals(token, _archiveToken) && !_archiveSearching && token.DiskGeneration == _diskGeneration;
    }

    /// <summary>Ouvre l'aperçu des archives déjà extraites ; une archive en plusieurs parties part entière ou pas du tout.</summary>
    public async Task<CleanConfirmViewModel?> OpenArchivePreviewAsync(ArchivePreviewRequest request, IShellActions shell)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Token is not { } token || !IsCurrentArchive(token))
        {
            return null;
        }

        // Same double check as for duplicates: once before and once after initialization.
        await InitializeAsync();
        if (!CanRunPlans || IsScanning || IsCleaning || !IsCurrentArchive(token))
        {
            return null;
        }

        var paths = CleanPaths(request.Paths);
        List<ArchiveSet> sets;
        try
        {
            // Each path is resolved to its archive set on a worker thread; any exception cancels
            // the preview.
            sets = await Task.Run(() => paths.Select(p => token.Check.Resolve(p)).ToList());
        }
        catch
        {
            return null;
        }

        // Checked again after the worker finishes, because a new analysis may have begun.
        if (!IsCurrentArchive(token))
        {
            return null;
        }

        // Maps each listed path to its archive set; Check and Before use it to find the set of a
        // path.
        var setOf = new Dictionary<string, ArchiveSet>(StringComparer.OrdinalIgnoreCase);
        var items = new List<PlanDisplayItem>();
        foreach (var archive in sets)
        {
            // The matching finding supplies the secondary line: an image for the "paire-img" kind,
            // and an extracted folder for any other kind.
            var finding = token.Findings.FirstOrDefault(f => string.Equals(NormalizeLeftoverPath(f.ArchivePath), NormalizeLeftoverPath(archive.ArchivePath), StringComparison.OrdinalIgnoreCase));
            var secondary = finding is null
                ? null
                : finding.Kind == "paire-img" ? "Image : " + finding.RelatedPath : "Dossier extrait : " + finding.RelatedPath;
            // A single-file archive is listed as one item whose group is its own path.
            if (archive.Parts.Count == 0)
            {
                setOf.TryAdd(archive.ArchivePath, archive);
                items.Add(new PlanDisplayItem(archive.ArchivePath, finding?.Size ?? 0, secondary, Array.Empty<string>(), false, false, false) { Group = archive.ArchivePath });
            }
            else
            {
                // Each part of a multi-part set becomes an item of the set's group. A path already
                // claimed by an earlier set is not listed again.
                foreach (var part in archive.Parts)
                {
                    if (setOf.TryAdd(part.Path, archive))
                    {
                        items.Add(new PlanDisplayItem(part.Path, part.Size, secondary, Array.Empty<string>(), false, false, false) { Group = archive.ArchivePath });
                    }
                }
            }
        }

        // verdicts caches one Recheck per set for this run. broken records sets in which one part
        // was already refused.
        var verdicts = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var broken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        const string allOrNothing = "Une autre partie de ce jeu n'a pas pu partir : le reste du jeu est laissé en place (tout ou rien).";

        string? Check(string path)
        {
            if (!IsCurrentArchive(token))
            {
                return StaleSearch;
            }

            return setOf.TryGetValue(NormalizeLeftoverPath(path), out var archive) ? archive.Refusal : NotFromFileSearch;
        }

        // Runs right before each part is deleted and enforces all-or-nothing per archive set.
        string? Before(string path)
        {
            var key = NormalizeLeftoverPath(path);
            if (!setOf.TryGetValue(key, out var archive))
            {
                return NotFromFileSearch;
            }

            // Once any part of a set is refused, every later part of that set is refused too.
            if (broken.Contains(archive.ArchivePath))
            {
                return allOrNothing;
            }

            if (!IsCurrentArchive(token))
            {
                return Break(StaleSearch);
            }

            // Every part ordered before this one must already be gone. Example: for .001, .002,
            // .003, deleting .002 while .001 still exists refuses it and marks the set broken.
            var index = archive.Parts.ToList().FindIndex(x => string.Equals(x.Path, key, StringComparison.OrdinalIgnoreCase));
            for (var i = 0; i < index; i++)
            {
                if (File.Exists(archive.Parts[i].Path) || Directory.Exists(archive.Parts[i].Path))
                {
                    return Break(allOrNothing);
                }
            }

            // The whole-set recheck runs once per set; later parts reuse the cached verdict.
            if (!verdicts.TryGetValue(archive.ArchivePath, out var verdict))
            {
                verdicts[archive.ArchivePath] = verdict = token.Check.Recheck(archive);
            }

            if (verdict is not null)
            {
                return Break(verdict);
            }

            // A part-level refusal also breaks the set, so the parts after it stay as well.
            var partRefusal = token.Check.RecheckPart(archive, path);
            return partRefusal is null ? null : Break(partRefusal);

            // Marks the set as broken and passes the reason through.
            string Break(string why)
            {
                broken.Add(archive.ArchivePath);
                return why;
            }
        }

        var spec = new PlanSpec(ArchiveKind, ArchiveTitle, "fichier", items, Check, () => IsCurrentArchive(token))
        { Files = true, BeforeItem = Before, RecycleExplanation = "Chaque fichier part à la corbeille : récupérable tant que tu ne la vides pas. L'espace n'est libéré qu'une fois la corbeille vidée. Une archive en plusieurs parties part entière ou pas du tout." };
        return await OpenPlanPreviewCoreAsync(spec, shell);
    }

    /// <summary>
    /// Bounds on the installer age in days, with the default used when no valid value is supplied.
    /// </summary>
    public const int DefaultInstallerDays = 30;
    public const int MinInstallerDays = 7;
    public const int MaxInstallerDays = 365;

    /// <summary>La durée choisie pour les vieux installeurs, lue à chaque recherche.</summary>
    public Func<int>? InstallerMaxAgeDays { get; init; }

    /// <summary>La durée en vigueur pour la prochaine analyse : bornée à chaque lecture, indépendamment du composant câblé.</summary>
    public int InstallerDays
    {
        get
        {
            try
            {
                // Read at each access. A null, zero or negative value gives 30, other values are
                // clamped. Example: 3 becomes 7, 500 becomes 365, and a throwing callback gives
                // 30.
                var value = InstallerMaxAgeDays?.Invoke();
                return value is > 0 ? Math.Clamp(value.Value, MinInstallerDays, MaxInstallerDays) : DefaultInstallerDays;
            }
            catch
            {
                return DefaultInstallerDays;
            }
        }
    }

    /// <summary>La durée utilisée par la dernière recherche d'installeurs, ou null avant la première.</summary>
    public int? InstallerSearchDays { get;  private set; }

    /// <summary>
    /// The age fixed when the search began; CompleteInstallerSearch uses it even if the setting
    /// changes meanwhile.
    /// </summary>
    private int _installerSearchDays = DefaultInstallerDays;

    /// <summary>Ouvre une recherche d'installeurs et fixe la durée qu'elle utilisera.</summary>
    public async Task<int> BeginInstallerSearchAsync()
    {
        _installerSearching = true;
        _installerToken = null;
        // The setting callback is invoked on a worker thread, and the result is stored once the
        // await resumes.
        var days = await Task.Run(() => InstallerDays);
        _installerSearchDays = days;
        InstallerSearchDays = days;
        return days;
    }

    public void EndInstallerSearch() { _installerSearching = false; }

    /// <summary>Arme les installeurs trouvés, pour le dossier et la durée de la recherche.</summary>
    public InstallerSearchToken CompleteInstallerSearch(IReadOnlyList<FileEntry> found)
    {
        _installerSearching = false;
        var folder = DownloadsFolder ?? "";
        // The token arms the check with the downloads folder, the age fixed at the search start,
        // and what was found (empty if null).
        var token = new InstallerSearchToken(++_fileGeneration, _diskGeneration, new InstallerDeletionCheck(folder, _installerSearchDays, found ?? Array.Empty<FileEntry>()));
        _installerToken = token;
        return token;
    }

    private bool IsCurrentInstaller(InstallerSearchToken token)
    {
        return ReferenceEquals(token, _installerToken) && !_installerSearching && token.DiskGeneration == _diskGeneration;
    }

    /// <summary>Ouvre l'aperçu des installeurs, ou null quand la recherche n'est plus la dernière.</summary>
    public Task<CleanConfirmViewModel?> OpenInstallerPreviewAsync(InstallerPreviewRequest request, IShellActions shell)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.Token is not { } token || !IsCurrentInstaller(token))
        {
            return Task.FromResult<CleanConfirmViewModel?>(null);
        }

        // Sizes come from what the search recorded, 0 if the path is unknown.
        var items = CleanPaths(request.Paths).Select(p => new PlanDisplayItem(p, token.Check.RecordedSize(p) ?? 0, null, Array.Empty<string>(), false, false, false)).ToList();

        // Serves both as the plan check and as BeforeItem, so each file is checked again right
        // before it is deleted.
        string? Check(string path) =>
            !IsCurrentInstaller(token) ? StaleSearch : token.Check.IsProposed(path) ? token.Check.Refusal(path) : NotFromFileSearch;

        var spec = new PlanSpec("vieux-installeurs", InstallerTitle, "fichier", items,
            Check, () => IsCurrentInstaller(token))
        { Files = true, BeforeItem = Check, RecycleExplanation = FileRecycleText };

        return OpenPlanPreviewCoreAsync(spec, shell);
    }

    /// <summary>Pourquoi un chemin est protégé, ou null s'il peut être nettoyé.</summary>
    public string? ProtectionReason(string path, bool oldInstaller = false)
    {
        // Before initialization, a reason is always returned, so no path is reported as cleanable.
        if (!IsInitialized || _setup.Guard is not { } guard)
        {
            return GuardError ?? "Garde de chemins pas encore établie";
        }

        if (!guard.IsProtected(path, out var reason))
        {
            return null;
        }

        // An old installer may pass even though it is protected, when the guard allows it to go to
        // the recycle bin.
        if (oldInstaller && guard.MayRecycleOldInstaller(path, out _))
        {
            return null;
        }

        return reason;
    }

    /// <summary>Normalise : chaque chemin une fois, sans les chemins vides.</summary>
    private static List<string> CleanPaths(IReadOnlyList<string>? paths) =>
        (paths ?? [])
        .Where(p => !string.IsNullOrWhiteSpace(p))
        .Select(NormalizeLeftoverPath)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private readonly LeftoverDeletionCheck? _leftoverCheck;
    private readonly string? _leftoverUnavailable;

    /// <summary>Pourquoi la suppression des restes est indisponible, ou null.</summary>
    public string? LeftoverUnavailableReason => _leftoverUnavailable;

    /// <summary>
    /// Unlike CanClean, this ignores RulesError and the scanner; it needs only the guard and the
    /// cleaner.
    /// </summary>
    public bool CanRunPlans => IsInitialized && GuardError is null && _setup.Guard is not null && _setup.Cleaner is not null;

    /// <summary>
    /// Leftover tokens use their own generation, and disk scans do not affect them.
    /// </summary>
    private LeftoverScanToken? _leftoverToken;
    private int _leftoverGeneration;
    private bool _leftoverScanning;

    public void BeginLeftoverScan() { _leftoverScanning = true; }

    public void EndLeftoverScan() { _leftoverScanning = false; }

    public LeftoverScanToken CompleteLeftoverScan(IEnumerable<OrphanCandidate> candidates)
    {
        _leftoverScanning = false;
        // Only candidates that need no admin rights to delete and lie in AppData locations are
        // recorded, with normalized paths.
        var paths = candidates.Where(c => !c.RequiresAdminToDelete && FolderLocations.IsAppData(c.Location)).Select(c => NormalizeLeftoverPath(c.Path));
        var token = new LeftoverScanToken(++_leftoverGeneration, paths);
        _leftoverToken = token;
        return token;
    }

    private bool IsCurrentLeftover(LeftoverScanToken token)
    {
        return ReferenceEquals(token, _leftoverToken) && !_leftoverScanning;
    }

    /// <summary>Ouvre l'aperçu des restes de logiciels proposés par la dernière recherche, ou null.</summary>
    public Task<CleanConfirmViewModel?> OpenLeftoverPreviewAsync(LeftoverPreviewRequest request, IShellActions shell)
    {
        ArgumentNullException.ThrowIfNull(request);
        var token = request.Token;
        // Leftover previews need both a configured leftover check and the latest token.
        if (_leftoverCheck is null || token is null || !IsCurrentLeftover(token))
        {
            return Task.FromResult<CleanConfirmViewModel?>(null);
        }

        var items = (request.Items ?? Array.Empty<LeftoverPreviewItem>())
            .Where(i => i is not null && !string.IsNullOrWhiteSpace(i.Path))
            .Select(i =>
            {
                var warnings = (i.Warnings ?? Array.Empty<string>()).ToList();
                // The incomplete-list warning is removed from the warnings and kept only as the
                // incomplete flag. Negative sizes become 0.
                var incomplete = i.ScoredUnderIncompleteList
                    || warnings.Remove("La liste des programmes installés n'a pas pu être lue en entier : résultat moins fiable.");
                return new PlanDisplayItem(i.Path, Math.Max(0, i.Size), i.Secondary, warnings, i.MayHoldPersonalData, i.IsPartial, incomplete);
            }).ToList();
        // Paths outside the token are refused. No BeforeItem is set, so the check runs at preview
        // time and again for unrefused items when the plan is rebuilt before deletion.
        var spec = new PlanSpec(LeftoverKind, LeftoverTitle, "dossier", items,
            path => token.Contains(path) ? CheckLeftover(path) : NotFromScan,
            () => IsCurrentLeftover(token));
        return OpenPlanPreviewCoreAsync(spec, shell);
    }

    /// <summary>Le chemin absolu, sans séparateur final ; s'il est invalide, le chemin d'origine sans séparateur final.</summary>
    internal static string NormalizeLeftoverPath(string path)
    {
        try
        {
            // Example: "C:\Foo\" becomes "C:\Foo", and a drive root keeps its separator.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch
        {
            // An invalid path keeps its text, minus trailing separators.
            return path.TrimEnd('\\', '/');
        }
    }

    private string? CheckLeftover(string path)
    {
        if (_leftoverCheck is null)
        {
            return LeftoverUnavailable;
        }

        try
        {
            // An exception from the check is turned into RecheckFailed below.
            return _leftoverCheck.Refusal(path);
        }
        catch
        {
            return RecheckFailed;
        }
    }

    /// <summary>
    /// Shared by the four plan previews. It refuses while a scan or clean runs, or when the spec is
    /// stale.
    /// </summary>
    private async Task<CleanConfirmViewModel?> OpenPlanPreviewCoreAsync(PlanSpec spec, IShellActions shell)
    {
        await InitializeAsync();
        if (!CanRunPlans || IsScanning || IsCleaning
            || _setup.Guard is not { } initialGuard || !StillValid(spec))
        {
            return null;
        }

        // Built on a worker thread. Item types follow spec.Files, and each item carries the spec
        // check's refusal.
        var plan = await Task.Run(() => BuildPlan(initialGuard, spec, spec.Items.Select(i => new CleanItem(i.Path, !spec.Files, i.Size, false, Recheck(spec, i.Path)))));
        // Checked again after the worker finishes, since the state may have changed during the
        // await.
        if (IsScanning || IsCleaning || !StillValid(spec))
        {
            return null;
        }

        var notes = LeftOutNotes(plan, spec);
        // The plan is wrapped as the selection's recycle-bin user plan, with its total as the
        // estimate.
        var selection = new CacheSelection(plan, null, DeleteMethod.RecycleBin, null, Array.Empty<string>(), Array.Empty<CacheFinding>(), Array.Empty<string>(), plan.TotalBytes, Array.Empty<string>());
        // Carrying the spec makes IsCurrent judge this ticket by the spec rather than by scan
        // generation.
        var preview = new CleanPreview(PreviewKind.Plan, selection, false, Generation, Array.Empty<CacheFinding>(), notes, null, spec);
        return OpenDialog(preview, shell);
    }

    /// <summary>Construit le plan d'un signalement ; les éléments d'un même groupe partagent le premier refus de ce groupe.</summary>
    private static CleanPlan BuildPlan(PathGuard guard, PlanSpec spec, IEnumerable<CleanItem> items)
    {
        // The guard applies its own refusals first; group refusals are added on top of them.
        var plan = CleanPlan.Create(guard, spec.Kind, spec.Title, items, DeleteMethod.RecycleBin, false);
        // Maps each item path to its group; for repeated paths, the first group listed wins.
        var groups = spec.Items.Where(i => i.Group is not null)
            .GroupBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Group!, StringComparer.OrdinalIgnoreCase);
        if (groups.Count == 0)
        {
            return plan;
        }

        // Un seul refus par groupe : le premier dans l'ordre de la liste.
        var refused = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the first refusal in plan order counts for each group.
        foreach (var item in plan.Items.Where(i => i.Refusal is not null))
        {
            if (groups.TryGetValue(item.Path, out var id))
            {
                refused.TryAdd(id, item.Refusal!);
            }
        }

        if (refused.Count == 0)
        {
            return plan;
        }

        // Items without a refusal of their own take their group's refusal. Example: a.001 refused
        // for a lock makes a.002 refused with the same reason.
        return plan with { Items = plan.Items.Select(item =>
            item.Refusal is null && groups.TryGetValue(item.Path, out var id) && refused.TryGetValue(id, out var why)
                ? item with { Refusal = why }
                : item).ToList() };
    }

    /// <summary>
    /// Produces one note per refused group and one per refused item outside any group.
    /// </summary>
    private static List<PreviewNote> LeftOutNotes(CleanPlan plan, PlanSpec spec)
    {
        var groups = spec.Items.Where(i => i.Group is not null)
            .GroupBy(i => i.Path, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Group!, StringComparer.OrdinalIgnoreCase);
        var notes = new List<PreviewNote>();
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan.Items.Where(i => i.Refusal is not null))
        {
            if (groups.TryGetValue(item.Path, out var id))
            {
                if (reported.Add(id))
                {
                    // Counts every item of the group, refused or not. Example: three parts of x.7z
                    // give "x.7z (3 parties), reason".
                    var parts = plan.Items.Count(x => groups.TryGetValue(x.Path, out var other) && string.Equals(other, id, StringComparison.OrdinalIgnoreCase));
                    notes.Add(new PreviewNote(parts > 1 ? $"{id} ({parts} parties), {item.Refusal}" : $"{id}, {item.Refusal}"));
                }
            }
            else
            {
                notes.Add(new PreviewNote($"{item.Path}, {item.Refusal}"));
            }
        }

        return notes;
    }

    private static bool StillValid(PlanSpec spec)
    {
        // A throwing validity callback counts as stale.
        try { return spec.IsCurrent(); }
        catch { return false; }
    }

    private static string? Recheck(PlanSpec spec, string path)
    {
        // A throwing check refuses the item instead of failing the whole plan.
        try { return spec.Check(path); }
        catch { return RecheckFailed; }
    }

    /// <summary>Plan des caches cochés, ou null s'il ne peut pas être construit.</summary>
    public async Task<CleanConfirmViewModel?> OpenPreviewAsync(IShellActions shell, bool permanent = false)
    {
        // Uses the checked findings in list order; null when a preview cannot be built now.
        var preview = await BuildAsync(PreviewKind.Selection, SelectedFindings(), permanent);
        return preview is null ? null : OpenDialog(preview, shell);
    }

    /// <summary>Plan de vidage de la corbeille, pour les constatations qui en ont le contenu.</summary>
    public async Task<CleanConfirmViewModel?> OpenRecycleBinPreviewAsync(IShellActions shell)
    {
        // Only findings with readable, non-empty recycle-bin targets are passed in.
        var preview = await BuildAsync(PreviewKind.EmptyRecycleBin, Findings.Where(HasBinContent).ToList(), false);
        return preview is null ? null : OpenDialog(preview, shell);
    }

    /// <summary>Après un nettoyage : propose la suppression définitive des éléments trop volumineux pour la corbeille.</summary>
    public async Task<CleanConfirmViewModel?> OpenTooLargePreviewAsync(CleanOutcome outcome, IShellActions shell)
    {
        // Accepts only the outcome of the last cache clean, never a plan outcome or an older one.
        if (outcome is null || !ReferenceEquals(outcome, _issuedCacheOutcome) || outcome.Preview.Plan is not null)
        {
            return null;
        }

        var preview = await BuildTooLargeAsync(outcome);
        return preview is null ? null : OpenDialog(preview, shell);
    }

    /// <summary>Reconstruit le plan d'un aperçu périmé pour les mêmes constats. Les constats
    /// périmés (ou l'analyse en cours) rendent null, comme dans <see cref="BuildAsync"/>.</summary>
    private async Task<CleanPreview?> RebuildCoreAsync(Ticket ticket, bool permanent)
    {
        // Only the ticket still current may be rebuilt.
        if (!ReferenceEquals(ticket, _currentTicket))
        {
            return null;
        }

        // Too-large follow-ups and plans are returned unchanged and ignore the permanent flag; the
        // caller still issues a new ticket for them.
        if (ticket.Preview.Kind == PreviewKind.TooLargeFollowUp)
        {
            return ticket.Preview;
        }

        if (ticket.Preview.Kind == PreviewKind.Plan)
        {
            return ticket.Preview;
        }

        // The rebuild uses the same findings. It is dropped if another preview took over during
        // the build.
        var preview = await BuildAsync(ticket.Preview.Kind, ticket.Preview.Findings, permanent);
        return preview is null || !ReferenceEquals(ticket, _currentTicket) ? null : preview;
    }

    /// <summary>
    /// Equivalence requires matching mode, admin flag, permanent permission and risk, plus the same
    /// paths in the same order. Example: identical paths listed in a different order are not
    /// equivalent.
    /// </summary>
    private bool IsEmbeddedEquivalent(CacheRule r) =>
        _setup.EmbeddedRules is { } a
        && a.TryGetValue(r.Id, out var embedded) && embedded.Mode == r.Mode && embedded.RequiresAdmin == r.RequiresAdmin
        && embedded.PermanentDeleteAllowed == r.PermanentDeleteAllowed && embedded.Risk == r.Risk
        && embedded.Paths.SequenceEqual(r.Paths, StringComparer.Ordinal);

    private static bool IsAdminCleaning(CacheFinding f) =>
        f.Rule.RequiresAdmin && f.Rule.Mode is RuleMode.Contents or RuleMode.Folder;

    private async Task<CleanPreview?> BuildAsync(PreviewKind kind, IReadOnlyList<CacheFinding> findings, bool permanent)
    {
        if (!CanClean || IsScanning || IsCleaning || _setup.Scanner is not { } scanner)
        {
            return null;
        }

        // Captured so that a scan finishing during the build makes the result stale.
        var generation = Generation;

        var chosen = findings.ToList();
        if (kind == PreviewKind.Selection)
        {
            // Selection previews also carry non-empty info-only findings, so their notes reach the
            // dialog.
            chosen.AddRange(Findings.Where(f => f.Rule.Mode == RuleMode.InfoOnly && !f.IsEmpty && !chosen.Contains(f)));
        }

        // Les règles d'administration qui ne sont pas identiques aux règles intégrées restent hors du plan.
        var embeddedKnown = _setup.EmbeddedRules is not null;
        // Admin rules not matching an embedded rule are kept out of the plan. With no embedded
        // rules loaded, every admin cleaning rule is excluded.
        var excluded = chosen.Where(f => IsAdminCleaning(f) && !IsEmbeddedEquivalent(f.Rule)).ToList();
        var executable = chosen.Except(excluded).ToList();
        var embedded = _setup.EmbeddedRules;

        var result = await Task.Run(() =>
        {
            var selection = scanner.BuildSelection(executable, permanent);
            // Exclusion notes are shown only when the embedded rules are known; otherwise
            // AdminUnavailableReason covers this case.
            IReadOnlyList<CacheFinding> shownExcluded = embeddedKnown ? excluded : Array.Empty<CacheFinding>();
            var (notes, clientNotes) = Describe(selection, executable, shownExcluded, embedded);
            return (Selection: selection, Notes: notes, ClientNotes: clientNotes);
        });
        var selectionResult = result.Selection;
        var previewNotes = result.Notes;
        var previewClientNotes = result.ClientNotes;

        // A new scan or a clean started during the build voids the result.
        if (generation != Generation || IsScanning || IsCleaning)
        {
            return null;
        }

        return new CleanPreview(kind, selectionResult, permanent, generation, chosen, previewNotes, previewClientNotes, null);
    }

    /// <summary>
    /// Slashes become backslashes, and trailing backslashes are trimmed unless three characters or
    /// fewer remain. Example: "C:/Foo/" becomes "C:\Foo", while "C:\" stays.
    /// </summary>
    private static string NormPath(string p)
    {
        var s = p.Replace('/', '\\');
        return s.Length > 3 ? s.TrimEnd('\\') : s;
    }

    /// <summary>
    /// Matches equality or a backslash-delimited prefix, so "C:\Foobar" is not below "C:\Foo".
    /// </summary>
    private static bool AtOrBelow(string path, string ancestor)
    {
        var p = NormPath(path);
        var a = NormPath(ancestor);
        return p.Equals(a, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(a + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Reconnaît le chemin cité par une remarque d'analyse.</summary>
    private static readonly Regex NotePathPattern = new(
        @"^(?:Accès administrateur requis pour examiner|Ignoré|Illisible|Impossible de lire la corbeille de) ?:? (?<p>.+?)(?: : .*| \(.*\))?$",
        RegexOptions.Compiled);

    /// <summary>Sépare les remarques à montrer dans l'aperçu de celles qui restent secondaires (chemins déjà inclus dans un élément du plan, remarques générales).</summary>
    private static (IReadOnlyList<PreviewNote> Notes, IReadOnlyList<string> ClientNotes) Describe(
        CacheSelection s,
        IReadOnlyList<CacheFinding> chosen,
        IReadOnlyList<CacheFinding> excludedAdmin,
        IReadOnlyDictionary<string, CacheRule>? embedded)
    {
        var notes = new List<PreviewNote>();
        var clientNotes = new List<string>();
        // Paths already in the plan: unrefused items of both user plans plus every admin item.
        var itemPaths = new[] { s.UserPlan, s.UserPlanRecycleOnly }
            .SelectMany(p => p?.Items.Where(i => i.Refusal is null) ?? Enumerable.Empty<CleanItem>())
            .Select(i => i.Path)
            .Concat(s.AdminRequest?.Items.Select(i => i.Path) ?? Enumerable.Empty<string>())
            .ToList();

        // Picks the deepest covering item, meaning the longest normalized path that contains the
        // given path.
        string? CoveringItem(string? path) =>
            path is null
                ? null
                : itemPaths.Where(i => AtOrBelow(path, i)).OrderByDescending(i => NormPath(i).Length).FirstOrDefault();

        // A left-out path inside a planned item becomes a secondary note naming that item. Other
        // left-out notes are shown, and notes of other kinds always stay secondary.
        foreach (var note in s.NoteItems)
        {
            if (note.Kind is SelectionNoteKind.LeftOut)
            {
                var cover = CoveringItem(note.Path);
                if (cover is not null)
                {
                    clientNotes.Add($"{note.Text} (inclus dans {cover})");
                }
                else
                {
                    notes.Add(new PreviewNote(note.Text));
                }
            }
            else
            {
                clientNotes.Add(note.Text);
            }
        }

        foreach (var finding in chosen.Where(f => f.Rule.Mode != RuleMode.InfoOnly))
        {
            var name = finding.Rule.Name;
            // Collects the paths that the finding's own notes already cite, so the same path is
            // not reported twice.
            var cited = finding.Notes
                .Select(n => NotePathPattern.Match(n))
                .Where(m => m.Success)
                .Select(m => NormPath(m.Groups["p"].Value))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            bool Mentioned(string path) => cited.Contains(NormPath(path));

            // Every note of the finding is shown, prefixed with the rule name.
            foreach (var n in finding.Notes)
            {
                notes.Add(new PreviewNote($"{name} : {n}"));
            }

            foreach (var denied in finding.ExpansionDenied ?? Array.Empty<string>())
            {
                if (!Mentioned(denied))
                {
                    notes.Add(new PreviewNote($"{name} : {denied}, ne peut pas être examiné avec ton compte : laissé en place."));
                }
            }

            // Refused and unreadable targets are skipped if already cited. Access-denied targets
            // are always noted, except for recycle-bin rules.
            foreach (var target in finding.Targets)
            {
                if (target.Refusal is not null)
                {
                    if (!Mentioned(target.Path))
                    {
                        notes.Add(new PreviewNote($"{name} : {target.Path}, ignoré : {target.Refusal}"));
                    }
                }
                else if (target.Unreadable)
                {
                    if (!Mentioned(target.Path))
                    {
                        notes.Add(new PreviewNote($"{name} : {target.Path}, illisible, laissé en place."));
                    }
                }
                else if (target.AccessDenied && finding.Rule.Mode != RuleMode.RecycleBin)
                {
                    notes.Add(new PreviewNote($"{name} : {target.Path}, une partie ne peut pas être lue avec ton compte : elle sera laissée en place."));
                }
            }

            if (finding.Error is { } error)
            {
                notes.Add(new PreviewNote($"{name}, {error}"));
            }
        }

        // Items refused by the guard in either user plan are each listed with their reason.
        foreach (var plan in new[] { s.UserPlan, s.UserPlanRecycleOnly })
        {
            foreach (var item in plan?.Items.Where(i => i.Refusal is not null) ?? Enumerable.Empty<CleanItem>())
            {
                notes.Add(new PreviewNote($"{item.Path}, {item.Refusal}"));
            }
        }

        foreach (var f in excludedAdmin)
        {
            var why = embedded is not null && embedded.ContainsKey(f.Rule.Id) ? ModifiedAdminRule : UserAddedAdminRule;
            notes.Add(new PreviewNote($"{f.Rule.Name} : {why}"));
        }

        // Identical texts are merged, keeping the first occurrence and the order.
        return (notes.DistinctBy(n => n.Text).ToList(), clientNotes.Distinct().ToList());
    }

    /// <summary>Construit la suppression définitive des éléments qu'un nettoyage n'a pas pu envoyer à la corbeille, limitée aux chemins déjà confirmés.</summary>
    private async Task<CleanPreview?> BuildTooLargeAsync(CleanOutcome outcome)
    {
        // Nothing to offer when the outcome has no oversized entries or the session cannot clean.
        if (!CanClean || IsScanning || IsCleaning
            || _setup.Scanner is not { } scanner
            || _setup.Guard is not { } guard
            || outcome.TooLarge.Count == 0)
        {
            return null;
        }

        var generation = Generation;
        var source = outcome.Preview;
        var entries = outcome.TooLarge.ToList();

        var (selection, notes) = await Task.Run(() =>
        {
            // Only unrefused items from the recycle-bin user plan and the recycle-only plan count
            // as confirmed.
            var original = source.Selection;
            var confirmed = new List<CleanItem>();
            if (original.UserPlan is { Method: DeleteMethod.RecycleBin } recycle)
            {
                confirmed.AddRange(recycle.Items.Where(i => i.Refusal is null));
            }

            if (original.UserPlanRecycleOnly is { } recycleOnly)
            {
                confirmed.AddRange(recycleOnly.Items.Where(i => i.Refusal is null));
            }

            // Recycle-only roots are found by rebuilding a permanent selection over the eligible
            // findings. Entries under those roots are never deleted permanently.
            var eligible = source.Findings.Where(f => !IsAdminCleaning(f) || IsEmbeddedEquivalent(f.Rule)).ToList();
            var recycleOnlyRoots = eligible.Count != 0
                ? scanner.BuildSelection(eligible, true).UserPlanRecycleOnly?.Items.Select(i => i.Path).ToList() ?? new List<string>()
                : new List<string>();

            var items = new List<CleanItem>();
            var leftOut = new List<PreviewNote>();
            // Each entry is tested in order: under a recycle-only root, outside the confirmed
            // paths, gone from disk, a link; only what passes all four is offered.
            foreach (var entry in entries)
            {
                if (recycleOnlyRoots.Any(r => SameOrUnder(entry.Path, r)))
                {
                    leftOut.Add(new PreviewNote($"{entry.Path}, règle réservée à la corbeille : jamais supprimé définitivement."));
                }
                else if (!confirmed.Any(r => SameOrUnder(entry.Path, r.Path)))
                {
                    leftOut.Add(new PreviewNote($"{entry.Path}, hors des chemins confirmés : laissé en place."));
                }
                else
                {
                    FileAttributes attributes;
                    try
                    {
                        // Any failure to read attributes is reported as no longer existing.
                        attributes = File.GetAttributes(entry.Path);
                    }
                    catch
                    {
                        leftOut.Add(new PreviewNote($"{entry.Path}, n'existe plus."));
                        continue;
                    }

                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        leftOut.Add(new PreviewNote($"{entry.Path}, Le chemin est un lien : il n'est pas nettoyé."));
                    }
                    else
                    {
                        // An exact match reuses the confirmed item's directory and contents-only
                        // flags. A deeper path takes its directory flag from the attributes and is
                        // deleted whole.
                        var match = confirmed.FirstOrDefault(r => SameOrUnder(entry.Path, r.Path) && SameOrUnder(r.Path, entry.Path));
                        items.Add(match is not null
                            ? new CleanItem(entry.Path, match.IsDirectory, entry.Size, match.ContentsOnly, null)
                            : new CleanItem(entry.Path, (attributes & FileAttributes.Directory) != 0, entry.Size, false, null));
                    }
                }
            }

            // With nothing left, there is no plan and the selection's total is 0.
            var plan = items.Count == 0
                ? null
                : CleanPlan.Create(guard, "caches", "Suppression définitive des éléments trop volumineux pour la corbeille", items, DeleteMethod.Permanent, false, source.Selection.ProcessesToClose);
            var followUp = new CacheSelection(plan, null, DeleteMethod.Permanent, null, Array.Empty<string>(), Array.Empty<CacheFinding>(), source.Selection.ProcessesToClose, plan?.TotalBytes ?? 0, Array.Empty<string>());
            // Guard refusals in the follow-up plan are added to the left-out notes.
            foreach (var item in plan?.Items.Where(i => i.Refusal is not null) ?? Enumerable.Empty<CleanItem>())
            {
                leftOut.Add(new PreviewNote($"{item.Path}, {item.Refusal}"));
            }

            return (followUp, leftOut);
        });

        if (generation != Generation || IsScanning || IsCleaning)
        {
            return null;
        }

        // Always permanent. Being a TooLargeFollowUp, a rebuild returns it unchanged.
        return new CleanPreview(PreviewKind.TooLargeFollowUp, selection, true, generation, Array.Empty<CacheFinding>(), notes, null, null);
    }

    /// <summary>
    /// Trims trailing backslashes only and does not convert slashes, unlike AtOrBelow. Example:
    /// "D:\a\b" is under "D:\a\".
    /// </summary>
    private static bool SameOrUnder(string path, string root)
    {
        var p = path.TrimEnd('\\');
        var r = root.TrimEnd('\\');
        return p.Equals(r, StringComparison.OrdinalIgnoreCase) || p.StartsWith(r + "\\", StringComparison.OrdinalIgnoreCase);
    }
}
