using System;
using System.Collections.Generic;
using System.Threading;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Tâches planifiées du système (<see cref="IScheduledTasks"/>), lues via le COM du Planificateur
/// de tâches (ProgID <c>Schedule.Service</c>) en late-binding (<see cref="Type.GetTypeFromProgID"/>/
/// <see cref="Activator.CreateInstance(Type)"/>, appels <c>dynamic</c>) : les interfaces
/// <c>ITaskService</c>/<c>ITaskFolder</c> ne sont pas utilisées directement.
/// Toute la lecture tourne sur un thread STA dédié, borné par un timeout (15 s par défaut).
/// </summary>
public sealed class WindowsScheduledTasks : IScheduledTasks
{
    private const int TriggerBoot = 8;    // _TASK_TRIGGER_TYPE2.TASK_TRIGGER_BOOT
    private const int TriggerLogon = 9;   // _TASK_TRIGGER_TYPE2.TASK_TRIGGER_LOGON
    private const int ActionExec = 0;     // _TASK_ACTION_TYPE.TASK_ACTION_EXEC
    private const int MaxDepth = 12;
    private const string WindowsComponents = "\\Microsoft\\Windows\\";

    private readonly TimeSpan _timeout;
    private List<string> _notes = new();

    public WindowsScheduledTasks(TimeSpan? timeout = null)
    {
        _timeout = timeout ?? TimeSpan.FromSeconds(15);
    }

    /// <inheritdoc />
    /// <remarks>Notes de la dernière lecture faite par <see cref="LogonTasks"/>.</remarks>
    public IReadOnlyList<string> Notes => _notes;

    /// <inheritdoc />
    /// <remarks>
    /// Parcourt tous les dossiers du Planificateur depuis la racine. Un dossier
    /// <c>\Microsoft\Windows\</c> est toujours ignoré avec tout son sous-arbre. Seules les tâches
    /// déclenchées au démarrage ou à l'ouverture de session sont retenues.
    /// </remarks>
    public IReadOnlyList<(string Name, string Command, bool Enabled)> LogonTasks()
    {
        // Each call gets a fresh list, so Notes only reflects the latest read, even if an earlier
        // timed-out thread finishes later.
        List<string> notes = new();
        _notes = notes;

        List<(string Name, string Command, bool Enabled)>? result = null;
        Exception? error = null;
        Thread thread = new(() =>
        {
            try { result = ReadBlocking(); }
            catch (Exception ex) { error = ex; }
        }) { IsBackground = true, Name = "Lanvaria.ScheduledTasks" };
        // The apartment state must be set before Start, because the COM reads on this thread
        // expect an STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // On timeout the worker thread is left running and its result is ignored. IsBackground
        // keeps it from holding the process open.
        if (!thread.Join(_timeout))
        {
            notes.Add("Tâches planifiées : la lecture a pris trop de temps, elles ne sont pas listées.");
            return Array.Empty<(string, string, bool)>();
        }
        // Both cases are treated as a failed read, and the note carries the exception message when
        // there is one.
        if (error != null || result == null)
        {
            notes.Add("Tâches planifiées : le Planificateur de tâches n'a pas pu être lu"
                + (error == null ? "." : $" ({error.Message})."));
            return Array.Empty<(string, string, bool)>();
        }
        return result;
    }

    /// <summary>Corps bloquant (COM STA) du thread dédié, exécuté sous la garde de timeout.</summary>
    private static List<(string Name, string Command, bool Enabled)> ReadBlocking()
    {
        Type? type = Type.GetTypeFromProgID("Schedule.Service")
            ?? throw new InvalidOperationException("Planificateur de tâches indisponible");
        object? service = null;
        object? root = null;
        try
        {
            service = Activator.CreateInstance(type)
                ?? throw new InvalidOperationException("Planificateur de tâches indisponible");
            dynamic s = service;
            s.Connect();
            root = s.GetFolder("\\");
            List<(string Name, string Command, bool Enabled)> list = new();
            Walk(root, list, 0);
            return list;
        }
        finally
        {
            // The folder is released before the service it came from.
            WindowsStartupFiles.Release(root);
            WindowsStartupFiles.Release(service);
        }
    }

    /// <summary>Dossier courant puis sous-dossiers, profondeur bornée (<see cref="MaxDepth"/>).</summary>
    private static void Walk(object folder, List<(string, string, bool)> list, int depth)
    {
        dynamic f = folder;
        // Root Path "\" becomes "\", and "\Microsoft\Windows" becomes "\Microsoft\Windows\". The
        // folder itself and its whole subtree then match the prefix, while a sibling like
        // "\Microsoft\WindowsX" does not.
        string path = ((string)(f.Path ?? "\\")).TrimEnd('\\') + "\\";
        if (path.StartsWith(WindowsComponents, StringComparison.OrdinalIgnoreCase)) return;

        object? tasks = null;
        try
        {
            // Flag 1 also enumerates hidden tasks.
            tasks = f.GetTasks(1); // TASK_ENUM_HIDDEN
            dynamic ts = tasks;
            int count = ts.Count;
            // The Task Scheduler collections are 1-based, so indices run from 1 to Count
            // inclusive.
            for (int i = 1; i <= count; i++)
            {
                object? task = null;
                try
                {
                    task = ts[i];
                    (string, string, bool)? entry = Read(task!);
                    if (entry is { } e) list.Add(e);
                }
                catch (Exception) { /* une tâche illisible est sautée, pas d'abandon */ }
                finally { WindowsStartupFiles.Release(task); }
            }
        }
        finally { WindowsStartupFiles.Release(tasks); }

        // This check comes after the tasks are read, so a folder at depth MaxDepth still has its
        // tasks listed. Only its subfolders are skipped. Root is depth 0, so at most 13 levels are
        // read.
        if (depth >= MaxDepth) return;

        object? subfolders = null;
        try
        {
            subfolders = f.GetFolders(0); // flags réservés, toujours 0
            dynamic sf = subfolders;
            int count = sf.Count;
            for (int i = 1; i <= count; i++)
            {
                object? sub = null;
                try
                {
                    sub = sf[i];
                    Walk(sub!, list, depth + 1);
                }
                catch (Exception) { /* sous-dossier illisible, on continue */ }
                finally { WindowsStartupFiles.Release(sub); }
            }
        }
        finally { WindowsStartupFiles.Release(subfolders); }
    }

    /// <summary>Une tâche déclenchée au démarrage ou à l'ouverture de session (BOOT=8/LOGON=9) :
    /// chemin, commande de la première action EXEC non vide (vide s'il n'y en a pas) et état ;
    /// <c>null</c> si aucun de ces déclencheurs.</summary>
    private static (string Name, string Command, bool Enabled)? Read(object task)
    {
        dynamic d = task;
        object? definition = null, triggers = null, actions = null;
        try
        {
            definition = d.Definition;
            dynamic defn = definition!;
            triggers = defn.Triggers;
            dynamic trs = triggers!;
            bool hasTrigger = false;
            int tcount = trs.Count;
            // The scan stops at the first boot or logon trigger. A task without one returns null
            // before its actions are read.
            for (int i = 1; i <= tcount && !hasTrigger; i++)
            {
                object? trigger = null;
                try
                {
                    trigger = trs[i];
                    dynamic t = trigger!;
                    int type = t.Type;
                    if (type == TriggerBoot || type == TriggerLogon) hasTrigger = true;
                }
                finally { WindowsStartupFiles.Release(trigger); }
            }
            if (!hasTrigger) return null;

            actions = defn.Actions;
            dynamic acts = actions!;
            string command = "";
            int acount = acts.Count;
            // Only the first EXEC action with a non-blank path counts. For example, Path "
            // "C:\a.exe" " with Arguments " /q " gives "C:\a.exe" /q in quotes-plus-arguments
            // form.
            for (int i = 1; i <= acount && command.Length == 0; i++)
            {
                object? action = null;
                try
                {
                    action = acts[i];
                    dynamic a = action!;
                    if ((int)a.Type != ActionExec) continue;
                    string exec = ((string?)a.Path) ?? "";
                    string args = ((string?)a.Arguments) ?? "";
                    // Existing quotes are stripped so the path is quoted exactly once below.
                    string executable = exec.Trim().Trim('"');
                    if (executable.Length == 0) continue;
                    string arguments = args.Trim();
                    command = arguments.Length == 0
                        ? $"\"{executable}\""
                        : $"\"{executable}\" {arguments}";
                }
                finally { WindowsStartupFiles.Release(action); }
            }

            // Path is preferred, then Name, then an empty string.
            string chemin = ((string?)d.Path) ?? ((string?)d.Name) ?? "";
            bool enabled = (bool)d.Enabled;
            return (chemin, command, enabled);
        }
        finally
        {
            // COM objects are released in the reverse order they were obtained.
            WindowsStartupFiles.Release(actions);
            WindowsStartupFiles.Release(triggers);
            WindowsStartupFiles.Release(definition);
        }
    }
}
