using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Startup;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Elevation;

/// <summary>
/// Côté parent : ouvre l'opération au journal, prépare la requête puis lance le
/// processus élevé via UAC. L'enfant élevé n'écrit jamais le journal.
/// </summary>
public sealed class ElevationLauncher : IElevatedStartupRunner
{
    /// <summary>Attente de fin du dernier processus élevé encore en cours au moment du retour.</summary>
    public Task? PendingExit { get; private set; }
    private JournalRepository? _journal; public const string StartFailed = "Le mode administrateur n'a pas pu démarrer.";
    public const string UnknownStartupResult = "Résultat inconnu : le mode administrateur n'a pas confirmé la modification du démarrage.";
    public const string Declined = "Élévation refusée";
    private const int UacDeclined = 1223;
    private const string AdminEntryPath = "(nettoyage administrateur)";
    private readonly IElevatedProcessStarter _starter;
    private readonly string _base;                 // %LocalAppData%\Lanvaria\elevated
    /// <summary>
    /// Délai accordé au processus élevé après une annulation ou un échec d'attente
    /// avant de rendre la main. Le processus n'est jamais tué.
    /// </summary>
    private readonly TimeSpan _grace;

    public ElevationLauncher(JournalRepository? journal, IElevatedProcessStarter? starter = null, string? baseDirectory = null, TimeSpan? cancelGrace = null)
    {
        _journal = journal;
        _starter = starter ?? new ShellElevatedProcessStarter();
        _base = baseDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "Lanvaria", "elevated");
        // By default, a cancelled call can still take up to two minutes to return.
        _grace = cancelGrace ?? TimeSpan.FromMinutes(2);
    }

    /// <summary>
    /// Exécute une suppression élevée *après confirmation utilisateur préalable*.
    /// Écrit la requête dans un dossier dédié, lance UNE élévation UAC avec son
    /// hachage, attend le résultat et nettoie les fichiers temporaires.
    /// Refus UAC -> résultat d'échec propre, jamais de levée d'exception. Résultat
    /// absent ou invalide -> enregistrement "Résultat inconnu".
    /// </summary>
    public Task<ElevatedResult> RunCleanAsync(CleanRequest request, string title, long estimatedBytes, CancellationToken ct)
        => RunAsync(new ElevatedOperation(
            "clean",
            JsonSerializer.SerializeToElement(request, ElevatedRequest.Options),
            ""), title, estimatedBytes, ct);

    /// <summary>
    /// Bascule de démarrage élevée pour une entrée connue. Une entrée qui ne peut
    /// pas former de requête est refusée sans lancer d'élévation.
    /// </summary>
    public Task<ElevatedResult> RunStartupToggleAsync(StartupEntry entry, bool enabled, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(entry);
        JsonElement fruit;
        try { fruit = StartupToggleRequest.ToPayload(entry, enabled); }
        catch (ArgumentException ex) { return Task.FromResult(Refused(ex)); }
        // The payload is built before anything is launched. An ArgumentException becomes a refused
        // startup-toggle result, with no UAC prompt and no journal entry.
        return RunStartupCoreAsync(fruit, entry.Source, entry.Name, enabled, ct);
    }

    /// <summary>
    /// Bascule de démarrage élevée à partir de la source, du nom et de l'identité
    /// affichée de l'entrée, sans entrée enrichie.
    /// </summary>
    public Task<ElevatedResult> RunStartupToggleAsync(StartupSource source, string name, bool enabled, string identity, CancellationToken ct)
    {
        JsonElement fruit;
        try { fruit = StartupToggleRequest.ToPayload(source, name, enabled, identity); }
        catch (ArgumentException ex) { return Task.FromResult(Refused(ex)); }
        return RunStartupCoreAsync(fruit, source, name, enabled, ct);
    }

    private static ElevatedResult Refused(ArgumentException ex)
        => new(false, "Demande refusée : " + ex.Message, null) { Kind = "startup-toggle" };

    private Task<ElevatedResult> RunStartupCoreAsync(JsonElement payload, StartupSource source, string name, bool enabled, CancellationToken ct)
        => RunCoreAsync(
            new ElevatedOperation("startup-toggle", payload, ""),
            title: "", estimatedBytes: 0L, journaled: false,
            accept: (code, r) => AcceptStartup(code, r, source, name, enabled),
            unknownMessage: UnknownStartupResult, ct: ct);

    /// <summary>
    /// UN seul chemin vers le lanceur élevé — nettoyage et bascule de démarrage.
    /// Le type d'opération est celui de la requête ; un résultat d'un
    /// autre type est rejeté.
    /// </summary>
    public Task<ElevatedResult> RunAsync(ElevatedOperation operation, string title, long estimatedBytes, CancellationToken ct)
        => RunCoreAsync(operation, title, estimatedBytes, journaled: true, accept: Accept,
            unknownMessage: "Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport.", ct);

    private async Task<ElevatedResult> RunCoreAsync(
        ElevatedOperation operation, string title, long estimatedBytes, bool journaled,
        Func<int, ElevatedResult?, ElevatedResult?> accept, string unknownMessage, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // L'état est propre à chaque exécution : des lancements concurrents
        // du même lanceur ne se mélangent pas.
        RunState state = new();
        // A journal failure does not stop the operation. OpId stays null, so nothing is logged,
        // and the message is attached to a returned report.
        if (journaled) try
        {
            state.OpId = _journal?.BeginOperation(operation.Kind == "clean" ? "caches-admin" : operation.Kind,
                title, estimatedBytes, DateTime.UtcNow);
        }
        catch (Exception ex) { state.JournalError = "Le journal n'a pas pu enregistrer l'opération : " + ex.Message; }

        try { return await LaunchAsync(operation, state, accept, unknownMessage, ct).ConfigureAwait(false); }
        catch (Exception) when (!state.Recorded)
        {
            // Construction de la requête, résolution de l'exécutable ou enregistrement
            // local : un échec technique devient un résultat d'échec structuré.
            ElevatedResult failed = new(false, state.Started ? unknownMessage : StartFailed, null);
            Record(state, failed, unknown: state.Started);
            return failed;
        }
    }

    private async Task<ElevatedResult> LaunchAsync(
        ElevatedOperation operation, RunState state,
        Func<int, ElevatedResult?, ElevatedResult?> accept, string unknownMessage, CancellationToken ct)
    {
        string? requestFile = null, resultFile = null, dir = null;
        bool stillRunning = false;      // si vrai, la tâche de surveillance garde seule les fichiers et handles
        bool cancelled = false;
        FileStream? held = null;        // retenu pendant l'exécution de l'enfant
        try
        {
            Directory.CreateDirectory(_base);
            // Each run gets a fresh directory named by a 32-hex-digit GUID, so concurrent runs
            // never share request or result files.
            string path = Path.Combine(_base, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            // Le chemin CANONIQUE, cohérent avec la comparaison du processus élevé.
            dir = ElevatedRequestDirectory.FinalPathOf(path) ?? path;
            requestFile = Path.Combine(dir, "request.json");
            resultFile = Path.Combine(dir, "result.json");

            // The result path is written inside the request, so it is covered by the hash the
            // child checks.
            byte[] requestBytes = JsonSerializer.SerializeToUtf8Bytes(
                operation with { ResultPath = resultFile }, ElevatedRequest.Options);

            // FileMode.CreateNew échoue si le fichier existe déjà : un fichier
            // substitué n'est jamais réutilisé.
            using (var fs = new FileStream(requestFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(requestBytes);
            }

            // Relecture avant le lancement : le fichier reste ouvert en lecture
            // partagée seule, et son contenu doit être identique aux octets écrits.
            held = new FileStream(requestFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            var reRead = new byte[held.Length];
            held.ReadExactly(reRead);   // un Read court = Exception
            if (!reRead.AsSpan().SequenceEqual(requestBytes))
            {
                ElevatedResult tampered = new(false,
                    "La requête a été modifiée avant le lancement : opération annulée.", null);
                Record(state, tampered, unknown: false);
                return tampered;
            }
            string requestHash = ElevatedRequest.HashBytes(requestBytes);

            string exe = Environment.ProcessPath ?? throw new InvalidOperationException("Exécutable introuvable.");
            var psi = new ProcessStartInfo(exe)
            {
                Arguments = $"{ElevatedEntryPoint.Switch} \"{requestFile}\" {ElevatedEntryPoint.HashSwitch} {requestHash}",
                UseShellExecute = true, Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            IElevatedProcess process;
            try
            {
                // Start runs on the thread pool so the caller is not blocked during the shell
                // launch. A null process becomes an exception and, with Started still false, a
                // StartFailed result.
                var startedProcess = await Task.Run(() => _starter.Start(psi)).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("Le processus élevé n'a pas démarré.");
                process = startedProcess;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == UacDeclined)
            {
                var refused = new ElevatedResult(false, Declined, null);
                Record(state, refused, unknown: false);
                return refused;
            }
            state.Started = true;
            // This is set before waiting. From here on, a failure can no longer be reported as
            // "not launched", and the files stay until the child is known to have exited.
            stillRunning = true;    // un début d'attente incertain ne vaut jamais « non lancé »

            int exitCode = -1;
            bool waitFailed = false;
            try
            {
                exitCode = await process.WaitForExitAsync(ct).ConfigureAwait(false);
                stillRunning = false;
            }
            catch (Exception ex)
            {
                // Annulation OU échec du canal : le lancement a déjà eu lieu,
                // l'opération est INCONNUE — jamais « échec sans action ».
                if (ex is OperationCanceledException) cancelled = true;
                else waitFailed = true;
                // L'enfant n'est pas TUÉ et le résultat attendu est prélevé
                // AUSSI après l'annulation : s'il se termine pendant
                // la grâce, la suppression saine est comptabilisée.
                using var grace = new CancellationTokenSource(_grace);
                try
                {
                    exitCode = await process.WaitForExitAsync(grace.Token).ConfigureAwait(false);
                    stillRunning = false;
                }
                catch (Exception) { stillRunning = true; }
            }
            finally
            {
                if (stillRunning)
                {
                    // Only the most recent still-running child is tracked; a later run overwrites
                    // PendingExit.
                    PendingExit = WatchUntilExitAsync(process, held, requestFile, resultFile, dir);
                    // La tâche de surveillance libère le handle et supprime les
                    // fichiers à la fin ; le processus n'est jamais tué.
                    held = null;
                }
                else process.Dispose();
            }

            // Le résultat n'est accepté que contre le contrat de sortie ET le type
            // de la requête.
            ElevatedResult? result = stillRunning || waitFailed ? null : accept(exitCode, ReadResult(resultFile));
            bool unknown = result == null;
            result ??= new ElevatedResult(false, unknownMessage, null);
            Record(state, result, unknown);

            // This is thrown only after the outcome is recorded. If the child ended during the
            // grace period, its accepted result is journaled even though the caller sees a
            // cancellation.
            if (cancelled) throw new OperationCanceledException(ct);
            return Attach(result, state.OpId, state.JournalError);
        }
        finally
        {
            // Les fichiers ne sont supprimés que si aucun processus élevé ne les
            // utilise encore.
            held?.Dispose();
            // The files are kept while the child may still be using them; the watch task deletes
            // them after it exits.
            if (!stillRunning && dir != null)
            {
                if (requestFile != null) OwnFiles.TryDeleteFile(requestFile);
                if (resultFile != null) OwnFiles.TryDeleteFile(resultFile);
                OwnFiles.TryDeleteEmptyDirectory(dir);
            }
        }
    }

    /// <summary>
    /// Attend sans borne la fin d'un processus élevé encore en cours, libère le
    /// handle de requête puis, s'il s'est terminé, supprime ses fichiers.
    /// </summary>
    private static async Task WatchUntilExitAsync(IElevatedProcess process, FileStream? held,
                                                  string? requestFile, string? resultFile, string? dir)
    {
        bool exited = false;
        try { await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false); exited = true; }
        catch (Exception) { /* la racine reste pour une prochaine tentative */ }
        finally
        {
            process.Dispose();
            held?.Dispose();
        }
        // If the wait failed, the files and directory are left in place.
        if (!exited || dir == null) return;
        if (requestFile != null) OwnFiles.TryDeleteFile(requestFile);
        if (resultFile != null) OwnFiles.TryDeleteFile(resultFile);
        OwnFiles.TryDeleteEmptyDirectory(dir);
    }

    /// <summary>
    /// Le contrat de sortie de l'enfant élevé pour un nettoyage : 0 exige un
    /// rapport valide ; 1 n'accepte qu'un refus SANS rapport, avec un message.
    /// Tout autre cas produit « Résultat inconnu ».
    /// </summary>
    internal static ElevatedResult? Accept(int exitCode, ElevatedResult? r)
    {
        // Un nettoyage n'accepte aucun changement de démarrage, même avec un
        // `Kind` absent.
        if (r == null || r.Kind is not null and not "clean") return null;
        if (r.StartupChange != null) return null;
        if (exitCode == 0 && r.Ok)
        {
            // Exit 0 with Ok but no valid report falls through. The exit-1 rule cannot match it,
            // so it ends as unknown.
            if (r.Report is { } report && IsValid(report)) return r;
        }
        if (exitCode == 1 && !r.Ok && r.Report == null
            && !string.IsNullOrWhiteSpace(r.Error)) return r;
        return null;
    }

    /// <summary>
    /// Accepte un résultat de bascule de démarrage si son type est
    /// `startup-toggle`, sans rapport, et si le changement renvoyé correspond
    /// aux arguments de l'appelant. Miroir de <see cref="Accept"/>.
    /// </summary>
    internal static ElevatedResult? AcceptStartup(int exitCode, ElevatedResult? r,
                                                  StartupSource source, string name, bool enabled)
    {
        if (r == null || r.Kind != "startup-toggle" || r.Report != null) return null;
        if (exitCode == 0 && r.Ok)
        {
            // Exit 0 with no StartupChange is accepted. A returned change must match the source,
            // the name (ordinal, case-sensitive) and the requested state.
            if (r.StartupChange is not {} sc || (sc.Source == source
                && string.Equals(sc.Name, name, StringComparison.Ordinal) && sc.EnabledAfter == enabled)) return r;
        }
        if (exitCode == 1 && !r.Ok && r.StartupChange == null
            && !string.IsNullOrWhiteSpace(r.Error)) return r;
        return null;
    }

    private static bool IsValid(CleanReport report)
    {
        if (report.Entries == null || report.EstimatedBytes < 0 || report.FreeBefore < 0 ||
            report.FreeAfter < 0 || report.LockedBytes < 0 || report.DeniedBytes < 0) return false;
        foreach (var e in report.Entries)
        {
            // Every entry needs a fully qualified path: "C:\x" passes, while "x\y" or "C:x" fails.
            if (e == null || e.Size < 0 || string.IsNullOrEmpty(e.Path) ||
                !Path.IsPathFullyQualified(e.Path)) return false;
        }
        return true;
    }

    private static ElevatedResult Attach(ElevatedResult r, long? opId, string? journalError)
        => r.Report != null ? r with { Report = r.Report with { OperationId = opId, JournalError = journalError ?? r.Report.JournalError } } : r;

    /// <summary>
    /// Enregistre le résultat dans le journal. Une erreur du journal est conservée
    /// dans JournalError sans changer le résultat.
    /// </summary>
    private void Record(RunState state, ElevatedResult result, bool unknown)
    {
        // This is set first, even when there is no journal. It tells RunCoreAsync that a result
        // already exists, so a later exception is not recorded again.
        state.Recorded = true;
        if (_journal is not { } journal || state.OpId is not { } opId) return;
        var now = DateTime.UtcNow;
        try
        {
            // Rapport reçu : ses entrées sont journalisées ensemble.
            if (result.Report is { } rp) journal.LogBatch(opId,
                [.. rp.Entries.Select(e => (Entry: e, Time: now))]);
            else  // aucun rapport (refus, résultat inconnu) :
                // UNE seule entrée synthétique — l'opération reste au journal.
                journal.Log(opId, new CleanEntryResult(AdminEntryPath, 0L,
                    DeleteMethod.Permanent, false, false,
                    unknown ? "Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport."
                            : result.Error ?? "Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport.")
                { Failure = CleanFailure.Unexpected }, now);
        }
        catch (Exception ex)
        {
            // ??= keeps the first journal error, including one from BeginOperation.
            state.JournalError ??= "Le journal n'a pas pu enregistrer l'opération : " + ex.Message;
        }
        try
        {
            // L'espace libre n'est transmis que s'il a été mesuré.
            journal.EndOperation(opId, result.Report is { FreeSpaceMeasured: true } fr ? fr.FreeBefore : null,
                result.Report is { FreeSpaceMeasured: true } fa ? fa.FreeAfter : null);
        }
        catch (Exception ex)
        {
            state.JournalError ??= "Le journal n'a pas pu enregistrer l'opération : " + ex.Message;
        }
    }

    /// <summary>Lit result.json, borné à 10 Mo et refusé s'il est un point d'analyse.</summary>
    private static ElevatedResult? ReadResult(string resultFile)
    {
        try
        {
            var file = new FileInfo(resultFile);
            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes. A missing file, a larger one or a
            // reparse point gives null, and so an unknown result.
            if (!file.Exists || file.Length > 10 * 1024 * 1024 || (file.Attributes & FileAttributes.ReparsePoint) != 0)
                return null;
            byte[] bytes = File.ReadAllBytes(resultFile);
            return JsonSerializer.Deserialize<ElevatedResult>(bytes, ElevatedRequest.Options);
        }
        catch (Exception) { return null; }
    }

    private sealed class RunState
    {
        public long? OpId;
        public string? JournalError;
        public bool Recorded;
        public bool Started;
    }
}

/// <summary>
/// Lance le processus élevé via le shell : Verb = "runas",
/// UseShellExecute = true. Le code de sortie est obtenu par Process.WaitForExitAsync.
/// </summary>
internal sealed class ShellElevatedProcessStarter : IElevatedProcessStarter
{
    public IElevatedProcess Start(ProcessStartInfo psi)
        => new Running(Process.Start(psi) ?? throw new InvalidOperationException("Le processus élevé n'a pas démarré."));

    private sealed class Running(Process p) : IElevatedProcess
    {
        public async Task<int> WaitForExitAsync(CancellationToken ct)
        {
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
            return p.ExitCode;
        }

        public void Dispose() => p.Dispose();
    }
}
