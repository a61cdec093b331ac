namespace Lanvaria.Core.Cleaning;

/// <summary>Single, testable source for clean-entry results (clearer French phrasing).</summary>
public static class CleanMessages
{
    /// <summary>
    /// Each constant is the exact text shown to the user, so rewording one changes every result
    /// that refers to it.
    /// </summary>
    public const string IsLink = "Le chemin est un lien : il n'est pas nettoyé.";
    public const string Replaced = "Le dossier a été remplacé pendant le nettoyage : il n'est pas touché.";
    public const string RecycleRefused = "Refusé par Windows (corbeille indisponible ou trop petite).";

    /// <summary>Actionable: tell the user what to do, not just what failed.</summary>
    public const string TooLargeForRecycleBin = "Trop volumineux pour la corbeille (ou corbeille désactivée) : choisis la suppression définitive pour cet élément.";

    /// <summary>
    /// Files and directories in use get separate texts so the user knows which kind is held.
    /// </summary>
    public const string Locked = "Fichier en cours d'utilisation.";
    public const string DirectoryInUse = "Dossier en cours d'utilisation.";
    public const string AccessDenied = "Accès refusé : droits insuffisants.";

    /// <summary>Recycle Bin refuses OneDrive placeholders; the file is usually cloud-only, so freeing
    /// recoverable local data is a surprise — say so instead of a bare failure.</summary>
    public const string CloudFile = "Fichier synchronisé avec un service cloud : laissé en place.";
    /// <summary>
    /// An unrecognised reparse point on an item is left as is; a reparse directory that is not a
    /// link is not walked into.
    /// </summary>
    public const string UnsupportedReparse = "Point de réanalyse inconnu : laissé en place.";
    public const string ReparseDirectory = "Dossier spécial (point de réanalyse qui n'est pas un lien) : il n'est pas parcouru.";
    public const string TypeChanged = "Le type de l'élément a changé depuis l'analyse : il n'est pas nettoyé.";
    public const string StillThere = "L'élément est toujours présent après la suppression.";
    public const string NotRecognized = "Chemin non reconnu par les règles intégrées.";
    public const string UnknownAdminResult = "Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport.";
    public const string RecycleFallbackNote = "Corbeille : envoi élément par élément (le dossier contient un lien, un élément protégé ou un fichier verrouillé, ou dépasse la capacité de la corbeille).";
    public const string ParentNotVerified = "Le dossier parent n'a pas pu être vérifié : l'élément n'est pas touché.";
    public const string Inaccessible = "Inaccessible pendant le nettoyage.";

    /// <summary>A junction/symlink removed by the admin fallback: the target was not touched.</summary>
    public const string LinkRemoved = "Lien retiré (sa cible n'est pas touchée).";

    /// <summary>
    /// A null or empty reason ends at the period: Protected("") gives "Chemin protégé, non
    /// supprimé."; Protected("x") gives "Chemin protégé, non supprimé : x."
    /// </summary>
    public static string Protected(string reason) =>
        "Chemin protégé, non supprimé" + (string.IsNullOrEmpty(reason) ? "." : " : " + reason + ".");
}
