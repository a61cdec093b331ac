using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

namespace Lanvaria.App.Services
{
    /// <summary>
    /// Tout ce qui fait fonctionner le nettoyage : règles chargées et garde des
    /// chemins, avec leurs erreurs de chargement, service de scan et exécuteur.
    /// </summary>
    public sealed record CleaningSetup(
        IReadOnlyList<CacheRule> Rules,
        string? RulesError,
        PathGuard? Guard,
        string? GuardError,
        ICacheScanService Scanner,
        ICleanRunner Cleaner,
        IReadOnlyDictionary<string, CacheRule> EmbeddedRules)
    {
        /// <summary>
        /// This is not a positional parameter, so it is left out of deconstruction and stays false
        /// unless set in an initializer or a with expression.
        /// </summary>
        public bool IsDemoRules { get; init; }
    }

    /// <summary>Scan des caches et sélection des trouvailles.</summary>
    public interface ICacheScanService
    {
        /// <returns>Les trouvailles non vides, dans l'ordre des règles chargées.</returns>
        Task<IReadOnlyList<CacheFinding>> ScanAsync(IReadOnlyList<CacheRule> rules,
            IProgress<CacheScanProgress>? progress, CancellationToken ct);

        /// <summary>
        /// This comes from the underlying scanner and is meaningful only after a scan has
        /// completed.
        /// </summary>
        IReadOnlyList<string> LastScanNotes { get; }

        /// <summary>
        /// Proposition des paquets sélectionnés : l'espace récupérable qu'annonce la page réunit
        /// d'un seul appel tailles et refus, tous les refus délivrés en une passe.
        /// </summary>
        CacheSelection BuildSelection(IEnumerable<CacheFinding> selected, bool permanentRequested);
    }

    /// <summary>Branche réelle du scan : délègue au moteur <see cref="CacheScanner"/>.</summary>
    public sealed class CacheScanService : ICacheScanService
    {
        private readonly CacheScanner _scanner;

        public CacheScanService(CacheScanner scanner) => _scanner = scanner;

        public Task<IReadOnlyList<CacheFinding>> ScanAsync(
            IReadOnlyList<CacheRule> rules, IProgress<CacheScanProgress>? progress,
            CancellationToken ct) => _scanner.ScanAsync(rules, progress, ct);

        public IReadOnlyList<string> LastScanNotes => _scanner.LastScanNotes;

        /// <summary>
        /// The selection and the permanent flag are passed through unchanged. Sizes and refusals
        /// come from the scanner in one call.
        /// </summary>
        public CacheSelection BuildSelection(IEnumerable<CacheFinding> selected,
            bool permanentRequested) => _scanner.BuildSelection(selected, permanentRequested);
    }
}
