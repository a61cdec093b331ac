using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Detectors;

/// <summary>
/// Ce que le processus élevé exécute pour une demande de nettoyage.
/// </summary>
/// <param name="Plan">Le plan définitif, passé par la garde.</param>
/// <param name="Refused">Les chemins demandés qui ne sont pas nettoyés, avec leur motif.</param>
/// <param name="Notes">Les remarques de l'analyse élevée.</param>
public sealed record ElevatedPlanBuild(
    CleanPlan Plan,
    IReadOnlyList<CleanEntryResult> Refused,
    IReadOnlyList<string> Notes);

/// <summary>
/// Construit le plan du processus élevé à partir des seules règles intégrées : les règles
/// demandées sont de nouveau développées, contrôlées et mesurées ici, et un chemin demandé
/// n'est retenu que s'il est l'une de leurs cibles acceptées. La demande ne peut donc pas
/// exprimer « supprimer tel fichier ».
/// </summary>
public static class ElevatedPlanner
{
    public static ElevatedPlanBuild Build(CleanRequest request, IReadOnlyList<CacheRule> rules,
        PathExpander expander, PathGuard guard, GuardContext ctx)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(rules);
        var notes = new List<string>();

        // Only built-in rules that require administrator rights and clean paths themselves are
        // run here; an id the built-in rules do not know is noted and skipped.
        var chosen = new List<CacheRule>();
        foreach (var id in request.RuleIds.Distinct(StringComparer.Ordinal))
        {
            var rule = rules.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.Ordinal));
            if (rule is null)
                notes.Add("Règle inconnue des règles intégrées : " + id + ".");
            else if (!rule.RequiresAdmin || rule.Mode is not (RuleMode.Contents or RuleMode.Folder))
                notes.Add("Règle non nettoyée en mode administrateur : " + rule.Name + ".");
            else
                chosen.Add(rule);
        }

        // The same scanner as the analysis: expansion, safety checks and measurement. The
        // recycle bin is never reached, since only path rules are scanned.
        var scanner = new CacheScanner(expander, guard, ctx, fixedDrives: Array.Empty<string>());
        var findings = scanner.ScanAsync(chosen, null, CancellationToken.None).GetAwaiter().GetResult();
        foreach (var f in findings.Where(f => f.Error is not null))
            notes.Add(f.Rule.Name + " : " + f.Error);
        notes.AddRange(scanner.LastScanNotes);

        var targets = findings
            .SelectMany(f => f.Targets.Select(t => (f.Rule, Target: t)))
            .ToLookup(x => Key(x.Target.Path), StringComparer.Ordinal);

        var items = new List<CleanItem>();
        var refused = new List<CleanEntryResult>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in request.Paths)
        {
            var key = Key(path);
            if (!seen.Add(key)) continue;
            var matches = targets[key].ToList();
            if (matches.Count == 0)
            {
                refused.Add(Refuse(path, CleanFailure.NotRecognized, CleanMessages.NotRecognized));
                continue;
            }
            // A target accepted for one of the rules is enough; otherwise the first refusal is
            // reported.
            var (rule, target) = matches.FirstOrDefault(m => m.Target.Refusal is null);
            if (target is null)
            {
                refused.Add(Refuse(path, CleanFailure.Protected, CleanMessages.Protected(matches[0].Target.Refusal!)));
                continue;
            }
            // The path deleted is the one the built-in rule produced, never the spelling received.
            items.Add(new CleanItem(target.Path, target.IsDirectory, target.SizeOnDisk,
                rule.Mode == RuleMode.Contents && target.IsDirectory));
        }

        int count = chosen.Count;
        var plan = CleanPlan.Create(guard, CleanPlan.CachesAdminKind,
            $"Nettoyage des caches en mode administrateur ({count} règle{(count > 1 ? "s" : "")})",
            items, DeleteMethod.Permanent, requiresAdmin: true,
            chosen.SelectMany(r => r.Processes).Distinct(StringComparer.OrdinalIgnoreCase));
        return new ElevatedPlanBuild(plan, refused, notes.Distinct().ToList());
    }

    /// <summary>Clé de comparaison des chemins, comme celle de la sélection des caches.</summary>
    private static string Key(string p) => p.Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();

    private static CleanEntryResult Refuse(string path, CleanFailure failure, string error) =>
        new(path, 0, DeleteMethod.Permanent, false, false, error) { Failure = failure };
}
