/*
 * Runs a set of read-only system checks concurrently and gathers their results into one list.
 * Specs builds the check entries, each with an id, a title, its own timeout and a launch delegate.
 * RunAllAsync starts every entry through RunOne under a shared overall deadline that is linked to
 * the caller's token, then flattens the results in list order. RunOne turns a timeout, a failure
 * or an overall-deadline cancellation into an unknown result from SystemChecks.UnknownResult, so
 * the other checks still finish; only a cancellation by the caller propagates. The private check
 * methods read WMI, the registry, nvidia-smi and the pending-updates source injected at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Checkup;

/// <summary>Orchestre le check-up hardware en lecture seule et isole chaque contrôle.</summary>
public sealed class CheckupService
{
    /// <summary>Ordre d’affichage canonique. La liste réellement exécutée peut différer.</summary>
    public static readonly IReadOnlyList<string> Order = new[]
    {
        "ram-xmp", "rebar", "microcode-intel", "hags", "game-mode", "xbox-capture",
        "power-plan", "vbs-memory-integrity", "gpu-driver", "bios-version", "windows-updates",
    };

    /// <summary>
    /// WMI namespace used by every query sent through Wmi.
    /// </summary>
    private const string Cimv2 = @"root\cimv2";

    private readonly IRegistryReader _reg;
    private readonly IWmiQuery _wmi;
    private readonly IProcessRunner _runner;
    private readonly IPendingUpdates _updates;
    /// <summary>
    /// Options after defaulting. They supply every timeout, the clock handed to SystemChecks and
    /// the file-existence probe used to locate nvidia-smi.
    /// </summary>
    private readonly CheckupOptions _opt;
    /// <summary>
    /// Holds the checks that need only registry and WMI access; Specs binds its methods directly.
    /// </summary>
    private readonly SystemChecks _checks;

    public CheckupService(IRegistryReader reg, IWmiQuery wmi, IProcessRunner runner, IPendingUpdates updates, CheckupOptions? options = null)
    {
        _reg = reg;
        _wmi = wmi;
        _runner = runner;
        _updates = updates;
        _opt = options ?? new CheckupOptions();
        // SystemChecks receives UtcNow from the options rather than from the constructor's
        // arguments.
        _checks = new SystemChecks(reg, wmi, _opt.UtcNow);
    }

    /// <summary>Enveloppe un contrôle synchrone dans un délégué de lancement asynchrone.</summary>
    private static Func<CancellationToken, Task<IReadOnlyList<CheckResult>>> Sync(Func<CheckResult> f)
        => _ => Task.FromResult<IReadOnlyList<CheckResult>>(new[] { f() });

    /// <summary>
    /// One check entry. Run receives the overall-deadline token and returns a list of results,
    /// which for devices comes straight from DevicesInError. Timeout bounds how long RunOne waits,
    /// not the work itself.
    /// </summary>
    private sealed record Spec(string Id, string Title, TimeSpan Timeout, Func<CancellationToken, Task<IReadOnlyList<CheckResult>>> Run);

    private List<Spec> Specs()
    {
        // Most checks share PerCheckTimeout. Rebar adds NvidiaSmiTimeout because it also waits for
        // the nvidia-smi process: 5 s + 10 s gives 15 s. Windows-updates uses UpdatesTimeout
        // alone. The list includes devices, which Order does not.
        var t = _opt.PerCheckTimeout;
        return new List<Spec>
        {
            new("ram-xmp", "Vitesse de la mémoire (XMP/EXPO)", t, Sync(Ram)),
            new("rebar", "Resizable BAR", t + _opt.NvidiaSmiTimeout, async ct => new[] { await RebarAsync(ct).ConfigureAwait(false) }),
            new("microcode-intel", "Microcode du processeur Intel", t, Sync(Microcode)),
            new("hags", "Planification GPU accélérée (HAGS)", t, Sync(_checks.Hags)),
            new("game-mode", "Mode Jeu de Windows", t, Sync(_checks.GameMode)),
            new("xbox-capture", "Capture en arrière-plan (Xbox Game Bar)", t, Sync(_checks.XboxCapture)),
            new("power-plan", "Plan d'alimentation", t, Sync(_checks.PowerPlan)),
            new("vbs-memory-integrity", "Intégrité de la mémoire (VBS)", t, Sync(_checks.Vbs)),
            new("gpu-driver", "Pilote de la carte graphique", t, Sync(_checks.GpuDriver)),
            new("bios-version", "BIOS de la carte mère", t, Sync(_checks.Bios)),
            new("windows-updates", "Mises à jour Windows en attente", _opt.UpdatesTimeout, UpdatesAsync),
            new("devices", "Périphériques en erreur", t, _ => Task.FromResult(_checks.DevicesInError())),
        };
    }

    /// <summary>
    /// Exécute les contrôles en parallèle. Une exception, un timeout ou une panne WMI
    /// produisent un résultat inconnu dédié ; les autres contrôles finissent.
    /// <paramref name="progress"/> est notifié à la fin de chaque contrôle, pour chacun de ses résultats.
    /// </summary>
    public async Task<IReadOnlyList<CheckResult>> RunAllAsync(CancellationToken ct, IProgress<CheckResult>? progress = null)
    {
        // Fails before any check starts if the caller has already cancelled.
        ct.ThrowIfCancellationRequested();
        using var total = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The overall deadline applies only when TotalTimeout is positive; otherwise total ends
        // only with the caller's token.
        if (_opt.TotalTimeout > TimeSpan.Zero) total.CancelAfter(_opt.TotalTimeout);

        // All checks start at once. Task.WhenAll keeps the order of Specs, so the flattened list
        // follows that order rather than completion order. A caller cancellation in any RunOne
        // makes the whole call throw once every check has ended.
        var tasks = Specs().Select(s => RunOne(s, total.Token, ct, progress)).ToList();
        var all = await Task.WhenAll(tasks).ConfigureAwait(false);
        return all.SelectMany(x => x).ToList();
    }

    private static async Task<IReadOnlyList<CheckResult>> RunOne(
        Spec spec, CancellationToken total, CancellationToken user, IProgress<CheckResult>? progress)
    {
        // Linked to the overall deadline and cancelled in finally, so both Delay tasks below end
        // as soon as this check is settled or the deadline passes.
        using var timers = CancellationTokenSource.CreateLinkedTokenSource(total);
        IReadOnlyList<CheckResult> results;
        try
        {
            // LongRunning : le thread démarre tout de suite — un contrôle bloqué ne retarde pas
            // ceux qu'on attend juste après. Il est abandonné à l'échéance s'il ne revient pas.
            var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // spec.Run is invoked on a dedicated thread, so synchronous checks wrapped by Sync,
            // which ignore the token, cannot hold up the caller. Unwrap exposes the inner task
            // that yields the results.
            var work = Task.Factory.StartNew(() =>
            {
                started.TrySetResult();
                return spec.Run(total);
            }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
            // L'exception d'un contrôle abandonné est observée ; l'échéance ne part
            // qu'une fois que le thread du contrôle a réellement démarré.
            _ = work.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // Waits for the thread to start before the per-check timer begins, so time spent
            // waiting for a thread is not charged to the check. The infinite Delay ends only if
            // the overall deadline cancels timers, and the ContinueWith makes it complete normally
            // instead of cancelled.
            await Task.WhenAny(started.Task, Task
                .Delay(Timeout.InfiniteTimeSpan, timers.Token)
                .ContinueWith(_ => { }, TaskScheduler.Default)).ConfigureAwait(false);

            // Races the check against its own Timeout. When the timer or the deadline wins, work
            // keeps running unobserved except by the fault handler above.
            var finished = await Task.WhenAny(work, Task
                .Delay(spec.Timeout, timers.Token)
                .ContinueWith(_ => { }, TaskScheduler.Default))
                .ConfigureAwait(false);

            if (finished == work)
            {
                results = await work.ConfigureAwait(false);
            }
            else
            {
                // A caller cancellation takes precedence over reporting a timeout. Otherwise an
                // expired per-check timer and an expired overall deadline give the same too-long
                // result.
                user.ThrowIfCancellationRequested();
                results = new[] { SystemChecks.UnknownResult(spec.Id, spec.Title, "ce contrôle a pris trop de temps") };
            }
        }
        catch (OperationCanceledException) when (user.IsCancellationRequested)
        {
            // Only the caller's cancellation escapes this method, and RunAllAsync then fails.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation, such as the overall deadline reaching RebarAsync or
            // UpdatesAsync, is reported as a timeout for this check only.
            results = new[] { SystemChecks.UnknownResult(spec.Id, spec.Title, "ce contrôle a pris trop de temps") };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Other failures become an unknown result carrying the reason from ReasonOf;
            // OutOfMemoryException is not caught.
            results = new[] { SystemChecks.UnknownResult(spec.Id, spec.Title, SystemChecks.ReasonOf(ex)) };
        }
        finally
        {
            // Stops the pending Delay tasks and their continuations whatever the outcome.
            timers.Cancel();
        }

        // Even a completed check discards its results if the caller cancelled meanwhile, so
        // nothing is reported after that point.
        user.ThrowIfCancellationRequested();

        if (progress is not null)
        {
            foreach (var result in results)
            {
                try
                {
                    progress.Report(result);
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Notification facultative : une erreur de l'abonné n'interrompt pas le check-up.
                }
            }
        }
        return results;
    }

    private IReadOnlyList<IReadOnlyDictionary<string, object>> Wmi(string wql) => _wmi.Query(Cimv2, wql);

    /// <summary>
    /// Returns null for a missing key or a null value. Any other value is converted with the
    /// invariant culture and trimmed, so a blank value gives an empty string, not null.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, object> row, string key)
    {
        if (!row.TryGetValue(key, out var v) || v is null) return null;
        return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)?.Trim();
    }

    private CheckResult Ram()
    {
        try
        {
            var rows = Wmi("SELECT PartNumber, ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            // A module without a readable ConfiguredClockSpeed is kept with 0 MHz instead of being
            // dropped.
            var modules = rows.Select(r => new RamModule(
                Text(r, "PartNumber"),
                SystemChecks.ToInt(r.GetValueOrDefault("ConfiguredClockSpeed")) ?? 0)).ToList();
            // Only positive speeds count. For example, 3200, 3200 and 0 give a maximum of 3200;
            // with no positive value, spdMaxMhz stays null.
            var speeds = rows.Select(r => SystemChecks.ToInt(r.GetValueOrDefault("Speed")) ?? 0).Where(s => s > 0).ToList();
            int? spdMaxMhz = speeds.Count > 0 ? speeds.Max() : null;

            string? vendor = null;
            try
            {
                // The board manufacturer is optional: the first non-empty value is used, and any
                // failure here leaves vendor null without failing the RAM check.
                vendor = Wmi("SELECT Manufacturer FROM Win32_BaseBoard")
                    .Select(r => Text(r, "Manufacturer")).FirstOrDefault(m => !string.IsNullOrEmpty(m));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { }

            return RamCheck.Evaluate(modules, spdMaxMhz, vendor);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return SystemChecks.UnknownResult("ram-xmp", "Vitesse de la mémoire (XMP/EXPO)", SystemChecks.ReasonOf(ex));
        }
    }

    private CheckResult Microcode()
    {
        try
        {
            // Only the first non-empty processor name is passed on.
            var name = Wmi("SELECT Name FROM Win32_Processor")
                .Select(r => Text(r, "Name")).FirstOrDefault(n => !string.IsNullOrEmpty(n));
            uint? revision = null;
            try
            {
                // The revision comes from the registry entry of processor 0. A value that is not a
                // byte array yields null through the as cast, and access or I/O errors also leave
                // it null. Other exceptions reach the outer catch.
                revision = MicrocodeCheck.Parse(_reg.GetValue(Hive.LocalMachine64,
                    @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Update Revision") as byte[]);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
            {
                revision = null;
            }
            return MicrocodeCheck.Evaluate(name, revision);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return SystemChecks.UnknownResult("microcode-intel", "Microcode du processeur Intel", SystemChecks.ReasonOf(ex));
        }
    }

    private async Task<CheckResult> RebarAsync(CancellationToken ct)
    {
        try
        {
            // C’est ici, et non dans Specs, que se décide si la carte est NVIDIA : la requête
            // Win32_VideoController est une lecture externe qui doit elle aussi respecter le délai imparti.
            var isNvidia = await Task.Run(() => Wmi("SELECT Name, AdapterCompatibility FROM Win32_VideoController").Any(r =>
                    (Text(r, "Name") ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                    (Text(r, "AdapterCompatibility") ?? "").Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)), ct)
                .ConfigureAwait(false);
            // One adapter whose Name or AdapterCompatibility contains NVIDIA, in any case, is
            // enough. Otherwise the check stops in the Inconnu state before looking for
            // nvidia-smi.
            if (!isNvidia)
                return Unknown("rebar", "Resizable BAR", "Carte NVIDIA non détectée",
                    "Lanvaria ne sait lire l'état de Resizable BAR que sur les cartes NVIDIA : rien n'indique un problème.",
                    "Sur une carte AMD ou Intel : Adrenalin (onglet Performances) ou le BIOS indiquent si « Smart Access Memory » / « Re-Size BAR » est actif.");

            // The nvidia-smi lookup relies on the FileExists probe from the options.
            var path = NvidiaSmiLocator.Find(_opt.FileExists);
            if (path is null)
            {
                return Unknown("rebar", "Resizable BAR", "Carte NVIDIA non détectée (nvidia-smi introuvable)",
                    "L'outil nvidia-smi, livré avec le pilote NVIDIA, est absent à son emplacement habituel : Lanvaria ne peut pas lire l'état de Resizable BAR.",
                    "Installe ou réinstalle le pilote NVIDIA depuis le site officiel, puis relance le check-up. Tu peux aussi vérifier dans le BIOS : « Above 4G Decoding » et « Re-Size BAR Support ».");
            }

            // The process gets its own NvidiaSmiTimeout, which Specs already added to this check's
            // timeout.
            var res = await _runner.RunAsync(path, "-q", _opt.NvidiaSmiTimeout, ct).ConfigureAwait(false);
            // A run that did not complete, a non-zero exit code or blank output all give Inconnu
            // rather than a verdict.
            if (res.Status != ProcessStatus.Completed || res.ExitCode != 0 || string.IsNullOrWhiteSpace(res.StdOut))
            {
                return Unknown("rebar", "Resizable BAR", "nvidia-smi n'a pas répondu correctement",
                    "Lanvaria n'a pas pu lire l'état de Resizable BAR : aucune conclusion n'est tirée.",
                    "Réinstalle le pilote NVIDIA depuis le site officiel, puis relance le check-up.");
            }
            return RebarCheck.Evaluate(res.StdOut);
        }
        catch (OperationCanceledException)
        {
            // Cancellations are rethrown so RunOne can tell a caller cancellation from a deadline.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return SystemChecks.UnknownResult("rebar", "Resizable BAR", SystemChecks.ReasonOf(ex));
        }
    }

    /// <summary>
    /// Builds a result in the Inconnu state from the given status, impact and fix texts.
    /// </summary>
    private static CheckResult Unknown(string id, string title, string status, string impact, string fix)
        => new(id, title, CheckState.Inconnu, status, impact, fix);

    private async Task<IReadOnlyList<CheckResult>> UpdatesAsync(CancellationToken ct)
    {
        try
        {
            // Le délai imparti au gestionnaire reste inférieur à celui du contrôle : il peut ainsi
            // annuler la recherche COM avant de produire sa propre réponse de fond.
            var budget = _opt.UpdatesTimeout - TimeSpan.FromTicks(Math.Min(TimeSpan.FromSeconds(3).Ticks, _opt.UpdatesTimeout.Ticks / 4));
            // The budget subtracts a quarter of UpdatesTimeout, capped at 3 s: 20 s gives 17 s,
            // and 8 s gives 6 s.
            var titles = await _updates.SearchAsync(budget, ct).ConfigureAwait(false);
            return new[] { PendingUpdatesCheck.Evaluate(titles) };
        }
        catch (OperationCanceledException)
        {
            // Rethrown for RunOne to classify, as in RebarAsync.
            throw;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any other failure becomes the result built by PendingUpdatesCheck.Failed.
            return new[] { PendingUpdatesCheck.Failed(ex) };
        }
    }
}
