using System.Collections.Generic;
using Lanvaria.Core.Backup.KnownLocations;

namespace Lanvaria.Core.Common;

/// <summary>
/// Faits concrets sur le système pour le <see cref="PathGuard"/>.
/// Construit une fois en production, des tableaux en test : le grand bouclier ne dépend donc pas du Registre ni de la machine.
/// </summary>
public sealed record GuardContext(
    string WindowsDir,
    string UserProfile,
    string ProgramFiles,
    IReadOnlyList<string> KnownFolders)
{
    /// <summary>
    /// Chemins de même sens alternés en plus, par <c>init</c> pour ne pas changer la signature du constructeur positionnel.
    /// Vides par défaut : un contexte écrit à la main n'a aucune alternative.
    /// </summary>
    public IReadOnlyList<string> AlternateWindowsDirs { get; init; } = [];

    /// <summary>
    /// Entries are normalized when PathGuard is built; relative or invalid ones are dropped rather
    /// than rejected.
    /// </summary>
    public IReadOnlyList<string> AlternateUserProfiles { get; init; } = [];

    /// <summary>
    /// PathGuard appends \WindowsApps to each entry, exactly as it does for ProgramFiles.
    /// </summary>
    public IReadOnlyList<string> AlternateProgramFiles { get; init; } = [];

    /// <summary>
    /// When this is empty, no old installer can ever be recycled.
    /// </summary>
    public IReadOnlyList<string> DownloadsDirs { get; init; } = [];
}
