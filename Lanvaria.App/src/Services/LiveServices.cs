using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Startup;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>
/// Moteur d'analyse réel, délégué à <see cref="ScanCoordinator"/> pour
/// l'ensemble des roots.
/// </summary>
public sealed class CoordinatorScanRunner : IScanRunner
{
    private readonly ScanCoordinator _coordinator = new();

    public Task<IReadOnlyList<ScanResult>> RunAsync(
        IReadOnlyList<string> roots,
        IReadOnlySet<string> exclusions,
        IProgress<ScanProgress>? progress,
        Action<ScanResult>? onRootCompleted,
        CancellationToken ct)
        => _coordinator.ScanAllAsync(roots, exclusions, progress, ct, onRootCompleted);
}

/// <summary>Dispatcher WPF vivant.</summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    public void Post(Action action)
    {
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        // Without an application, or once shutdown has started, the action is dropped silently.
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}

/// <summary>
/// Dernier recours contre une exception jamais rattrapée. L'erreur est écrite
/// dans <c>erreurs.log</c> (<see cref="CrashLog"/>) et un message l'annonce à
/// l'utilisatrice, sauf si un message est déjà affiché. Quand une même erreur
/// (type + méthode levant, voir <see cref="Site"/>) se répète plus de
/// <see cref="MaxRepeats"/> fois dans <see cref="RepeatWindow"/>, un message de
/// fermeture est affiché et l'application se ferme dès qu'aucun nettoyage
/// n'est en cours. Affichage, fermeture, occupation et horloge sont injectés.
/// </summary>
public sealed class LastResortHandler
{
    /// <summary>Fenêtre d'appels pour traiter une erreur répétée en masse comme un bug qui boucle.</summary>
    public static readonly TimeSpan RepeatWindow = TimeSpan.FromSeconds(10);

    public const string ContinueMessage =
        "Une erreur inattendue s'est produite. Lanvaria continue, mais relance-le si quelque chose te paraît anormal.";
    public const string ClosingMessage =
        "La même erreur inattendue se répète : Lanvaria va se fermer. Le détail est dans erreurs.log (dossier %LOCALAPPDATA%\\Lanvaria). Relance-le.";
    public const string ClosingAfterCleanMessage =
        "La même erreur inattendue se répète : Lanvaria se fermera dès que le nettoyage en cours sera terminé. Le détail est dans erreurs.log (dossier %LOCALAPPDATA%\\Lanvaria).";
    /// <summary>
    /// Au-delà de ce nombre d'occurrences dans la fenêtre (appel courant
    /// compris), l'erreur est traitée comme un bug qui boucle et Lanvaria se ferme.
    /// </summary>
    public const int MaxRepeats = 3;

    private readonly CrashLog _log;
    private readonly Action<string> _show;
    private readonly Action _shutdown;
    private readonly Func<bool> _busy;
    private readonly Func<DateTime> _now;
    private readonly Dictionary<string, Queue<DateTime>> _recent = new(StringComparer.Ordinal);
    private readonly object _gate = new();
    private bool _showing;
    private bool _closing;
    private bool _shutdownRequested;

    public LastResortHandler(CrashLog log, Action<string> show, Action shutdown, Func<bool> busy, Func<DateTime>? now = null)
    {
        _log = log;
        _show = show;
        _shutdown = shutdown;
        _busy = busy;
        // Only differences within RepeatWindow are used, so local time is enough here.
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// Traite une exception de dispatcher. Retourne toujours <c>true</c> :
    /// l'appelant doit déclarer l'erreur <c>Handled = true</c>. En cas de
    /// répétition, la fermeture est demandée dès qu'aucun nettoyage n'est en cours.
    /// </summary>
    public bool OnDispatcherException(Exception exception)
    {
        // Logging happens before the lock, so every occurrence is written, even while closing.
        _log.Write("Interface", exception);
        string? message;
        lock (_gate)
        {
            // Once closing, later errors are logged but show no message.
            if (_closing) return true;
            if (IsRepeating(exception))
            {
                _closing = true;
                message = SafeBusy() ? ClosingAfterCleanMessage : ClosingMessage;
            }
            else
            {
                // Only one message is shown at a time. Errors raised while one is displayed are
                // logged only.
                message = _showing ? null : ContinueMessage;
            }
            if (message != null) _showing = true;
        }
        if (message != null)
        {
            // Un échec de l'affichage ne doit pas remonter.
            try { _show(message); }
            catch (Exception) { /* message non affiché */ }
            finally { lock (_gate) { _showing = false; } }
        }
        // _closing is read without the lock here; TryShutdown checks again under it.
        if (_closing) TryShutdown();
        return true;
    }

    /// <summary>Tâche async dont l'exception n'a jamais été observée (collectée par le GC) : journalisée seulement.</summary>
    public void OnUnobservedTaskException(Exception exception)
    {
        _log.Write("Tâche non observée", exception);
    }

    /// <summary>Exception fatale du domaine (CLR en train de s'arrêter) : journalisée seulement.</summary>
    public void OnDomainException(object exceptionObject)
    {
        _log.Write("Erreur fatale", exceptionObject as Exception
            ?? new InvalidOperationException("Erreur non standard : " + (exceptionObject?.ToString() ?? "(nulle)")));
    }

    /// <summary>
    /// À appeler quand le dispatcher redevient inactif : relance la fermeture en
    /// attente, qui n'a lieu qu'une fois le nettoyage terminé. Sans fermeture en
    /// attente, l'appel est sans effet.
    /// </summary>
    public void NotifyIdle()
    {
        if (_closing) TryShutdown();
    }

    /// <summary>
    /// Demande la fermeture une seule fois, si aucun nettoyage n'est en cours ;
    /// un échec de fermeture est journalisé.
    /// </summary>
    private void TryShutdown()
    {
        lock (_gate)
        {
            // Shutdown is requested at most once. While busy, it waits for a later NotifyIdle.
            if (_shutdownRequested || SafeBusy()) return;
            _shutdownRequested = true;
        }
        try { _shutdown(); }
        catch (Exception closeException) { _log.Write("Fermeture", closeException); }
    }

    /// <summary>Lecture d'occupation protégée : un échec ne doit pas faire ignorer le signalement d'arrêt.</summary>
    private bool SafeBusy()
    {
        // A failing busy check counts as not busy, so the shutdown still goes ahead.
        try { return _busy(); }
        catch (Exception) { return false; }
    }

    private bool IsRepeating(Exception exception)
    {
        // Grouping is by exception type plus throwing site. With calls at 0, 2, 5 and 9 s, the
        // fourth gives 4 > 3 and closes the app. With calls at 0, 2, 5 and 11 s, the 0 s entry is
        // 11 s old and is dropped, leaving 3, which does not close.
        string key = exception.GetType().FullName + "|" + Site(exception);
        DateTime now = _now();
        if (!_recent.TryGetValue(key, out Queue<DateTime>? times))
        {
            _recent[key] = times = new Queue<DateTime>();
        }
        times.Enqueue(now);
        while (times.Count > 0 && now - times.Peek() > RepeatWindow) times.Dequeue();
        return times.Count > MaxRepeats;
    }

    /// <summary>
    /// Méthode qui a levé, pour regrouper les occurrences d'un même bug. Sans
    /// <see cref="System.Exception.TargetSite"/>, la première ligne de
    /// <see cref="System.Exception.StackTrace"/> ; sans pile, une chaîne vide.
    /// </summary>
    private static string Site(Exception exception)
    {
        try
        {
            System.Reflection.MethodBase? method = exception.TargetSite;
            if (method != null)
            {
                // A method with no declaring type gives a key starting with ".".
                return (method.DeclaringType?.FullName) + "." + method.Name;
            }
            string? trace = exception.StackTrace;
            if (string.IsNullOrEmpty(trace)) return "";
            int line = trace.IndexOf('\n');
            return (line < 0 ? trace : trace.Substring(0, line)).Trim();
        }
        catch (Exception)
        {
            return "";
        }
    }
}

/// <summary>
/// Exclusions du nettoyage (« Ignorées ») persistées dans les paramètres.
/// </summary>
public sealed class SettingsLeftoverExclusions : ILeftoverExclusions
{
    private readonly SettingsRepository _settings;

    public SettingsLeftoverExclusions(SettingsRepository settings) => _settings = settings;

    public IReadOnlySet<string> Load() => _settings.Exclusions;

    public void Add(string path) => _settings.AddExclusion(path);
}
