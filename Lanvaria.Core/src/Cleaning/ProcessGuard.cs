using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Interdiction de nettoyage pendant qu'un consommateur tourne : renvoie les
/// noms donnés dont au moins un processus est en cours d'exécution.
/// </summary>
public static class ProcessGuard
{
    public static IReadOnlyList<string> Running(IEnumerable<string> names)
    {
        var running = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in names ?? [])
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var name = raw.Trim();
            // GetProcessesByName takes names without extension, so "app.exe" and "app" share one
            // lookup.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            // Deduplication follows trimming, so "App.exe" and "app" report once, under the first
            // spelling.
            if (name.Length == 0 || !seen.Add(name)) continue;
            Process[] procs;
            try { procs = Process.GetProcessesByName(name); }
            // Nom invalide : ignoré.
            catch (Exception) { continue; }
            if (procs.Length > 0) running.Add(raw);   // nom d'origine, tel que fourni
            // Only the count matters, so each process object is released at once.
            foreach (var p in procs) p.Dispose();
        }
        return running;
    }
}
