using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Elevation;

/// <summary>
/// La pile Core qu'une boucle élevée exécute pour consommer des travaux — elle
/// assemble ce dont elle a besoin.
/// </summary>
/// <remarks>
/// Les fabriques plutôt que des valeurs : une boucle ne consomme un travail que
/// par occasion — autant ne pas préparer ce qui ne sert jamais.
/// </remarks>
/// <param name="RequestReader">
/// La lecture de la demande, injectable comme le reste. Défaut : <c>null</c>.
/// </param>
/// <param name="Startup">
/// Les dépendances de la boucle des éléments machine, paresseuses : elles ne
/// servent que si la demande est de ce genre.
/// </param>
internal sealed record ElevationEnvironment(
    IProcessElevation Elevation,
    Func<GuardContext> OwnContext,
    Func<GuardContext, IReadOnlyList<string>> ProfileRoots,
    Func<IReadOnlyList<CacheRule>> LoadRules,
    Func<PathExpander> Expander,
    Func<ElevatedRequestDirectory, byte[]>? RequestReader = null,
    Func<StartupElevatedDependencies>? Startup = null)
{
    /// <summary>
    /// Each call returns a new record. RequestReader stays null here. The Startup factory is
    /// static, so it captures nothing. It builds fresh Windows registry and file instances only
    /// when invoked, so a loop that never handles a startup request never constructs them.
    /// </summary>
    public static ElevationEnvironment Current() => new(
        ProcessElevation.Instance,
        PathGuard.CurrentUserContext,
        ElevatedGuard.MachineProfileRoots,
        CacheRuleLoader.LoadEmbedded,
        PathExpander.ForElevatedMachine,
        Startup: static () => new StartupElevatedDependencies(
            new WindowsRegistryReader(),
            new WindowsStartupFiles(),
            new StartupApprovedRegistryWriter()));
}

/// <summary>
/// Les trois contrats de l'onglet Démarrage, bâtis pour la boucle élevée : la
/// lecture registre, les dossiers Démarrage, l'écriture registre.
/// </summary>
internal sealed record StartupElevatedDependencies(
    IRegistryReader Reader, IStartupFiles Files, IRegistryWriter Writer);
