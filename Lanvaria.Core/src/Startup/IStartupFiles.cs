namespace Lanvaria.Core.Startup;

/// <summary>
/// Abstraction du système de fichiers du démarrage.
/// </summary>
public interface IStartupFiles
{
    /// <summary>Dossier de démarrage de l'utilisateur courant.</summary>
    string UserStartupFolder { get; }

    /// <summary>Dossier de démarrage commun.</summary>
    string CommonStartupFolder { get; }

    /// <summary>Liste les fichiers d'un dossier.</summary>
    IReadOnlyList<string> ListFiles(string folder);

    /// <summary>Vrai si le fichier existe.</summary>
    bool FileExists(string path);

    /// <summary>Éditeur du fichier.</summary>
    string Publisher(string path);

    /// <summary>
    /// Résout un raccourci <c>.lnk</c> en (cible, arguments), ou null.
    /// </summary>
    (string Target, string Arguments)? ResolveShortcut(string lnkPath);

    /// <summary>
    /// Empreinte du fichier situé sur <paramref name="path"/> ; null par défaut.
    /// </summary>
    string? Fingerprint(string path) => null;

    /// <summary>
    /// Vrai si le chemin se trouve sur un lecteur réseau ; false par défaut.
    /// </summary>
    bool IsNetworkDrive(string path) => false;
}
