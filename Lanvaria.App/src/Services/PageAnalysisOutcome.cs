namespace Lanvaria.App.Services;

/// <summary>État de la dernière analyse d'une page révélée.</summary>
public enum PageAnalysisStatus
{
    /// <summary>Une analyse réussie est disponible en mémoire.</summary>
    Done,

    /// <summary>Le dossier fiable ou le stockage local sont indisponibles.</summary>
    Unavailable,

    /// <summary>Une tentative a été lancée sans produire de résultat fiable.</summary>
    Failed,

    /// <summary>La dernière tentative a été annulée.</summary>
    Cancelled,
}

/// <summary>Résultat fermé d'une demande d'analyse de page.</summary>
public readonly record struct PageAnalysisOutcome(PageAnalysisStatus Status)
{
    /// <summary>
    /// As a record struct, outcomes compare by Status, so `x == PageAnalysisOutcome.Done` holds for
    /// any Done outcome, not only this instance.
    /// </summary>
    public static readonly PageAnalysisOutcome Done = new(PageAnalysisStatus.Done);
    public static readonly PageAnalysisOutcome Failed = new(PageAnalysisStatus.Failed);
    public static readonly PageAnalysisOutcome Unavailable = new(PageAnalysisStatus.Unavailable);
    public static readonly PageAnalysisOutcome Cancelled = new(PageAnalysisStatus.Cancelled);
}
