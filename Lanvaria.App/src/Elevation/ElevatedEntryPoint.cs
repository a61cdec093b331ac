using System.Diagnostics;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Detectors;
using Lanvaria.Core.Startup;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Elevation;

/// <summary>
/// Entrée du processus élevé. Lancé par Lanvaria.exe lui-même avec
/// --elevated-op &lt;requête.json&gt; : refuse tout si le processus n'est finalement
/// pas élevé (jeton filtré), lit la requête fermée, puis nettoie avec le moteur
/// partagé ou bascule une entrée de démarrage — aucun chemin brut reçu, la requête
/// ne pouvant exprimer « supprimer tel fichier ».
/// </summary>
public static class ElevatedEntryPoint
{
    public const string Switch = "--elevated-op";
    public const string HashSwitch = "--elevated-hash";

    public const int ExitOk = 0;
    public const int ExitFailed = 1;
    public const int ExitRejected = 2;        // requête refusée avant toute action
    public const int ExitNotElevated = 3;      // jeton filtré : aucune action
    public const int ExitHashMismatch = 4;     // requête changée depuis son hachage

    /// <summary>
    /// Vrai si les arguments demandent une opération élevée (la requête a été exécutée).
    /// Sans ce drapeau, la méthode rend la main au démarrage normal.
    /// </summary>
    public static bool TryRun(string[] args, out int exitCode)
    {
        exitCode = ExitOk;
        args ??= [];
        if (Array.FindIndex(args, a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase)) < 0)
            return false;
        // Any exception, including one from building the environment, becomes ExitRejected rather
        // than an unhandled crash.
        try { exitCode = Run(args, ElevationEnvironment.Current()); }
        catch (Exception) { exitCode = ExitRejected; }
        return true;
    }

    private static string? ValueAfter(string[] args, string name)
    {
        int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        // This is null when the switch is last or followed by a blank argument. Otherwise the next
        // argument is taken as is, so "--elevated-op --elevated-hash x" yields "--elevated-hash"
        // as the request path.
        return i < 0 || i + 1 >= args.Length || string.IsNullOrWhiteSpace(args[i + 1]) ? null : args[i + 1];
    }

    /// <summary>
    /// Noyau testable : exige le chemin de la requête et le hachage SHA-256 passé
    /// par le parent (sinon EXIT 2), puis un jeton réellement élevé (sinon EXIT 3).
    /// Ouvre le dossier de la requête, relit les octets et vérifie leur hachage
    /// (sinon EXIT 4) avant de les analyser et d'exécuter l'opération. Le résultat
    /// est écrit dans le dossier de la requête ; EXIT 2 si la requête est refusée
    /// ou le résultat non écrit, EXIT 1 si l'action échoue.
    /// </summary>
    internal static int Run(string[] args, ElevationEnvironment env)
    {
        string? requestPath = ValueAfter(args, Switch);
        string? expectedHash = ValueAfter(args, HashSwitch);
        // Arguments are checked before elevation, so a missing argument yields 2 even in a
        // filtered process.
        if (requestPath == null || expectedHash == null) return ExitRejected;
        if (!env.Elevation.IsElevated) return ExitNotElevated;

        ElevatedRequestDirectory layout;
        try { layout = ElevatedRequestDirectory.Open(requestPath); }
        catch (Exception) { return ExitRejected; }
        using (layout)
        {
            // The result is created before the request is read, so every later rejection must
            // discard it. A hash mismatch therefore leaves no result for the parent to read.
            try { layout.CreateResult(); } catch (Exception) { return ExitRejected; }

            ElevatedOperation op;
            ElevatedResult result;
            try
            {
                byte[] requestBytes = (env.RequestReader ?? (d => d.ReadRequest()))(layout);
                // The hash is checked on the same bytes that are then parsed, so what gets parsed
                // is exactly what the parent hashed.
                if (!ElevatedRequest.HashMatches(requestBytes, expectedHash))
                {
                    layout.DiscardResult();
                    return ExitHashMismatch;
                }
                op = ElevatedRequest.Parse(requestBytes);
            }
            catch (Exception) { layout.DiscardResult(); return ExitRejected; }

            try
            {
                // An unknown kind yields a failed result and exit 1, not a rejection.
                result = op.Kind switch
                {
                    "clean" => RunClean(op, env),
                    "startup-toggle" => RunStartupToggle(op, env),   // unité Windows séparée et bornée
                    _ => new ElevatedResult(false, "Type d'opération inconnu.", null),
                };
            }
            catch (Exception ex) { result = new ElevatedResult(false, "Opération refusée : " + ex.Message, null); }

            // Le type du résultat est toujours celui de la requête.
            result = result with { Kind = op.Kind };
            try
            {
                // A write failure returns 2 even though the action may already have run.
                layout.WriteResult(JsonSerializer.SerializeToUtf8Bytes(result, ElevatedRequest.Options));
            }
            catch (Exception) { return ExitRejected; }
            return result.Ok ? ExitOk : ExitFailed;
        }
    }

    private static ElevatedResult RunStartupToggle(ElevatedOperation op, ElevationEnvironment env)
    {
        var deps = env.Startup?.Invoke();
        if (deps == null)
            return new ElevatedResult(false, "Bascule du démarrage indisponible dans ce processus.", null);

        var outcome = StartupElevatedToggle.Execute(op.Payload, deps.Reader, deps.Files, deps.Writer);
        if (!outcome.IsOk)
            return new ElevatedResult(false, string.IsNullOrWhiteSpace(outcome.Reason) ? "Bascule refusée." : outcome.Reason, null);
        return new ElevatedResult(true, null, null) { StartupChange = outcome.Change };
    }

    private static ElevatedResult RunClean(ElevatedOperation op, ElevationEnvironment env)
    {
        CleanRequest request = ElevatedRequest.ParseCleanRequest(op.Payload);
        GuardContext ownOnly = env.OwnContext();
        GuardContext ctx = ElevatedGuard.BuildContext(ownOnly, env.ProfileRoots(ownOnly));
        var guard = new PathGuard(ctx);

        var build = ElevatedPlanner.Build(request, env.LoadRules(), env.Expander(), guard, ctx);
        var executor = new CleanExecutor(guard, null, _ => new PermanentDeleter(), CleanExecutor.DefaultFreeSpace);
        var report = executor.ExecuteAsync(build.Plan, null, CancellationToken.None).GetAwaiter().GetResult();

        // Refused entries come before executed ones, and planner notes come before executor notes.
        report = report with
        {
            Entries = build.Refused.Concat(report.Entries).ToList(),
            Notes = build.Notes.Concat(report.Notes).ToList(),
        };
        return new ElevatedResult(true, null, report);
    }
}
