namespace Lanvaria.App.Services;

/// <summary>La nature d'une simulation de nettoyage.</summary>
public enum PreviewKind
{
    /// <summary>Les caches cochés.</summary>
    Selection,
    /// <summary>Le vidage de la corbeille seule.</summary>
    EmptyRecycleBin,
    /// <summary>La suppression définitive de ce que la corbeille n'a pas pu prendre.</summary>
    TooLargeFollowUp,
    /// <summary>Un plan de fichiers (restes, doublons, archives, installeurs).</summary>
    Plan,
}

/// <summary>Une étape d'un nettoyage, dans l'ordre où elles s'exécutent.</summary>
public enum CleanPartKind
{
    EmptyRecycleBin,
    Recycle,
    RecycleOnly,
    Permanent,
    Admin,
}

/// <summary>Ce qu'est devenue une étape du nettoyage.</summary>
public enum PartState
{
    /// <summary>Exécutée : son rapport dit le détail.</summary>
    Done,
    /// <summary>Pas lancée (annulation avant elle) : rien n'a été touché.</summary>
    NotRun,
    /// <summary>L'élévation a été refusée.</summary>
    Declined,
    /// <summary>Le mode administrateur n'a pas renvoyé de rapport.</summary>
    Unknown,
    /// <summary>Annulée pendant le mode administrateur : résultat inconnu.</summary>
    CancelledUnknown,
    /// <summary>En échec.</summary>
    Failed,
}

/// <summary>Le ton du bilan d'un nettoyage.</summary>
public enum OutcomeSeverity
{
    Success,
    Warning,
    Error,
}

/// <summary>Ce qu'a donné l'arrêt d'un nettoyage à la fermeture.</summary>
public enum DrainResult
{
    /// <summary>Plus rien ne tourne.</summary>
    Idle,
    /// <summary>L'étape en cours n'a pas fini dans le délai.</summary>
    TimedOut,
    /// <summary>Le mode administrateur tourne encore au-delà du délai.</summary>
    AdminStillRunning,
}
