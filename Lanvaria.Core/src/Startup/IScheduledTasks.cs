namespace Lanvaria.Core.Startup;

/// <summary>Accès aux tâches planifiées lancées à l'ouverture de session.</summary>
public interface IScheduledTasks
{
    /// <summary>Tâches déclenchées à l'ouverture de session.</summary>
    IReadOnlyList<(string Name, string Command, bool Enabled)> LogonTasks();

    /// <summary>Remarques sur l'énumération ; vide par défaut.</summary>
    IReadOnlyList<string> Notes => Array.Empty<string>();
}
