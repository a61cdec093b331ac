using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>
/// L'historique lu par la page « Historique » : bornes en UTC (null = sans borne), filtre de
/// chemin en texte libre (vide = tout).
/// </summary>
public interface IHistoryStore
{
    /// <summary>Les opérations de la période, avec les méthodes de suppression de chacune.</summary>
    IReadOnlyList<HistoryOperation> Operations(DateTime? fromUtc, DateTime? toUtc, string? pathFilter);

    /// <summary>Les entrées d'une opération.</summary>
    IReadOnlyList<JournalRow> Entries(long operationId, string? pathFilter);

    /// <summary>Toutes les lignes de la période, pour l'export CSV.</summary>
    IReadOnlyList<JournalRow> Rows(DateTime? fromUtc, DateTime? toUtc, string? pathFilter);
}
