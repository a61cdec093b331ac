/*
 * Lists Rockstar games in two passes that share the games, warnings and notes lists: first the
 * installed-program entries whose publisher contains "Rockstar Games", then the InstallFolder
 * values under the Rockstar registry key in the 32-bit and 64-bit HKLM views. The registry pass
 * runs second so it can skip any folder an uninstall entry already supplied. Both passes drop the
 * launcher, Social Club and SDK through IsNotAGame. A read failure becomes a warning rather than
 * ending detection, and the lists are handed to GameDetectorSupport.Finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanvaria.Core.Common;
using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// <summary>
/// Detects Rockstar Games installations.
/// <para>
/// Sources: the installed programs from <c>InstalledProgramsProvider</c>
/// published by Rockstar Games, then, in the 32- and 64-bit views of HKLM,
/// <c>SOFTWARE\Rockstar Games\&lt;game&gt;</c> with the <c>InstallFolder</c>
/// value for games without an uninstall entry.
/// </para>
/// <para>
/// Not games: the “Rockstar Games Launcher”, “Social Club” and the SDK. A game
/// whose folder is gone is listed with a note.
/// </para>
/// </summary>
public sealed class RockstarDetector : IGameDetector
{
    private readonly IRegistryReader _reg;
    private readonly InstalledProgramsProvider _programs;
    private const string RegistryKey = @"SOFTWARE\Rockstar Games";

    public RockstarDetector(IRegistryReader reg, InstalledProgramsProvider programs)
    {
        _reg = reg;
        _programs = programs;
    }

    public Launcher Launcher => Launcher.Rockstar;

    public GameDetectionResult Detect()
    {
        var warnings = new List<string>();
        var notes = new List<string>();
        var games = new List<InstalledGame>();

        try
        {
            GameDetectorSupport.ProgramsOrWarn(_programs, "un jeu Rockstar a pu être manqué.",
                                               warnings, out var programs);

            foreach (var program in programs)
            {
                // The publisher is matched as a case-insensitive substring, so a longer publisher
                // name that contains "Rockstar Games" is also accepted.
                if (program.Publisher is null ||
                    !program.Publisher.Contains("Rockstar Games", StringComparison.OrdinalIgnoreCase))
                    continue;

                // Either name matching a non-game marker is enough to drop the entry.
                if (IsNotAGame(program.DisplayName) || IsNotAGame(program.KeyName))
                    continue;

                // InstallLocation wins; InferredLocation is only tried when it is missing or
                // unusable.
                var path = GameDetectorSupport.NormalizeFolder(program.InstallLocation)
                           ?? GameDetectorSupport.NormalizeFolder(program.InferredLocation);
                // An entry with no known folder is still listed, with an empty InstallPath, so its
                // uninstall action stays reachable.
                if (path is null)
                {
                    notes.Add($"Le dossier de « {program.DisplayName} » n'est pas connu : " +
                              "la clé de désinstallation n'en donne pas.");
                }
                else
                {
                    var stale = GameDetectorSupport.StaleNote(Launcher.Rockstar, program.DisplayName, path);
                    if (stale is not null) notes.Add(stale);
                }

                // Without an uninstall command the button falls back to the settings action
                // instead.
                var action = string.IsNullOrWhiteSpace(program.UninstallString)
                    ? GameDetectorSupport.SettingsFallback()
                    : new UninstallAction("command", program.UninstallString.Trim());

                games.Add(new InstalledGame(
                    Id: "rockstar:" + program.KeyName,
                    Name: program.DisplayName.Trim(),
                    Launcher: Launcher.Rockstar,
                    InstallPath: path ?? string.Empty,
                    SizeBytes: program.EstimatedSizeBytes ?? 0,
                    LastPlayedUtc: null,
                    Source: LastPlayedSource.Inconnu,
                    Uninstall: action)
                {
                    AppId = program.KeyName,
                });
            }

            // The 32-bit view is read first; a folder it adds has a path, so the same key seen
            // again in the 64-bit view is skipped by the folder check in ReadRegistry.
            foreach (var hive in new[] { Hive.LocalMachine32, Hive.LocalMachine64 })
                ReadRegistry(hive, games, warnings, notes);
        }
        catch (Exception)
        {
            warnings.Add("Les jeux Rockstar n'ont pas pu être lus en entier.");
        }

        return GameDetectorSupport.Finish(games, warnings, notes);
    }

    private void ReadRegistry(Hive hive, List<InstalledGame> games,
                              List<string> warnings, List<string> notes)
    {
        IReadOnlyList<string> subkeys;
        try
        {
            // A failed read of one view only warns for that view; the other view is still read.
            subkeys = _reg.SubKeyNames(hive, RegistryKey);
        }
        catch (Exception)
        {
            warnings.Add($"Le registre de Rockstar Games " +
                         (hive == Hive.LocalMachine32 ? "(vue 32 bits)" : "(vue 64 bits)") +
                         " n'a pas pu être lu : un jeu Rockstar a pu être manqué.");
            return;
        }

        // Sorting keeps the order of the listed games and notes stable between runs.
        foreach (var sub in subkeys.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
        {
            if (IsNotAGame(sub))
                continue;

            string? install;
            try
            {
                // The "as string" cast also yields null for a value that is not a string, so such
                // a value is reported below as a missing InstallFolder.
                install = _reg.GetValue(hive, @"SOFTWARE\Rockstar Games\" + sub, "InstallFolder") as string;
            }
            catch (Exception)
            {
                warnings.Add($"Jeu Rockstar illisible dans le registre : {sub}.");
                continue;
            }

            if (install is null)
            {
                notes.Add($"La clé Rockstar « {sub} » n'a pas de valeur InstallFolder : " +
                          "ce n'est pas un jeu installé, ou il n'est pas lisible.");
                continue;
            }

            var path = GameDetectorSupport.NormalizeFolder(install);
            if (path is null)
            {
                warnings.Add($"Jeu Rockstar sans dossier d'installation exploitable dans le registre : {sub}.");
                continue;
            }

            // Entries with an empty InstallPath are left out of the comparison, so an uninstall
            // entry with no folder never hides a registry game.
            if (games.Any(g => g.InstallPath.Length > 0 && GameDetectorSupport.SameFolder(g.InstallPath, path)))
                continue;

            var stale = GameDetectorSupport.StaleNote(Launcher.Rockstar, sub, path);
            if (stale is not null) notes.Add(stale);

            // Every game found only in the registry gets this note, because its uninstall action
            // is always the settings fallback.
            notes.Add($"« {sub} » n'a pas de clé de désinstallation : le bouton ouvre les Applications installées de Windows.");
            games.Add(new InstalledGame(
                Id: "rockstar:" + sub,
                Name: sub,
                Launcher: Launcher.Rockstar,
                InstallPath: path,
                SizeBytes: 0,
                LastPlayedUtc: null,
                Source: LastPlayedSource.Inconnu,
                Uninstall: GameDetectorSupport.SettingsFallback()) { AppId = sub });
        }
    }

    private static readonly string[] NotGames =
    [
        // The launcher, Social Club and the SDK.
        "Rockstar Games Launcher", "Social Club", "Rockstar Games SDK", "Launcher",
    ];

    private static bool IsNotAGame(string? name)
    {
        // A null or blank name is not treated as a non-game, so the other name or the remaining
        // checks decide.
        if (string.IsNullOrWhiteSpace(name))
            return false;
        var n = name.Trim();
        foreach (var marker in NotGames)
        {
            // "Launcher" must be the whole name, while the other markers match anywhere. For
            // example, "Rockstar Games Launcher" is caught by its own marker, but a game title
            // that merely contains the word "Launcher" is kept.
            if (marker == "Launcher" ? n.Equals(marker, StringComparison.OrdinalIgnoreCase)
                                     : n.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
