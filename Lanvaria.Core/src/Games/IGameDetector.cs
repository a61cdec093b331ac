/*
 * A detector names its launcher and returns a detection result; two enums list launchers and
 * last-played sources.
 */
namespace Lanvaria.Core.Games;

public interface IGameDetector
{
    Launcher Launcher { get; }
    GameDetectionResult Detect();
}

public enum Launcher { Steam, Epic, Ubisoft, Rockstar, BattleNet, Riot, Autre }

public enum LastPlayedSource
{
    Launcher,
    FichierLePlusRecent,
    Inconnu,
}
