using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;

namespace Lanvaria.App.ViewModels;

/// <summary>Decides what closing the window means (spec 13.6).</summary>
/// <remarks>
/// Closing never silently abandons a running operation. The host window asks here before closing:
/// <list type="bullet">
/// <item><description>idle: close immediately;</description></item>
/// <item><description>running: a choice — keep cleaning, or stop cooperatively, wait for the drain
/// (<see cref="CleaningSession.CancelAndDrainAsync"/>), then quit;</description></item>
/// <item><description>elevated child still running after the stop: the app quits once the child has exited, and
/// "Quitter quand même" warns once, then quits immediately on the next press.</description></item>
/// </list>
/// </remarks>
public sealed partial class CloseGuardViewModel : ObservableObject
{
    public const string Running = "Un nettoyage est en cours.";
    public const string AdminFinishing = "Le nettoyage en mode administrateur se termine : Lanvaria se fermera dès qu'il aura fini.";
    public const string StepFinishing = "Arrêt après l'élément en cours : Lanvaria se fermera ensuite.";
    public const string Finished = "Le nettoyage est terminé.";

    public const string AnywayWarning =
        "Le nettoyage en mode administrateur continue en arrière-plan : son résultat ne sera pas dans l'historique. Clique à nouveau pour quitter.";

    private readonly CleaningSession _session;
    private readonly TimeSpan _drainBound;
    private int _attemptsWhileStopping;
    private bool _quit;

    [ObservableProperty] private bool _isOpen;

    /// <summary>True after "Arrêter et quitter" until the app quits. Re-entering the closing handler while this is
    /// set blocks the close without a second cancellation, and the third re-entry lets the close through.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueCommand), nameof(StopAndQuitCommand))]
    private bool _isStopping;

    [ObservableProperty]
    private string _message = "";

    /// <summary>True once the session the dialog reported as running has finished while the dialog is still open:
    /// the message becomes definitive.</summary>
    [ObservableProperty]
    private bool _isFinished;

    /// <summary>True once the stop leaves an elevated child finishing in the background.</summary>
    [ObservableProperty]
    private bool _canQuitAnyway;

    private bool _anywayWarned;

    [ObservableProperty]
    private string _quitAnywayText = "Quitter quand même";

    public CloseGuardViewModel(CleaningSession session, TimeSpan drainBound)
    {
        _session = session;
        _drainBound = drainBound;
        _session.StateChanged += delegate { OnSessionChanged(); };
    }

    /// <summary>Raised once, when the window may close.</summary>
    public event EventHandler? QuitRequested;

    /// <summary>Called from the window's <c>Closing</c> event. True when the dialog takes over.</summary>
    public bool ShouldBlockClose()
    {
        // Once a quit was requested, the host's own close must pass without reopening the dialog,
        // even if a stop is still awaiting.
        if (_quit)
        {
            return false;
        }

        if (IsStopping)
        {
            // The stop request is already running: a further Closing event must not start another cancellation nor
            // loop forever — after a few re-entries the close is granted.
            _attemptsWhileStopping++;
            return _attemptsWhileStopping < 3;
        }

        // Idle session: the window closes with no dialog.
        if (!_session.IsCleaning)
        {
            return false;
        }

        Message = Running;
        // A previous dialog may have left this true, so the new one starts on the "running"
        // wording.
        IsFinished = false;
        IsOpen = true;
        return true;
    }

    /// <summary>
    /// This runs on every session state change; it only acts while the dialog is open.
    /// </summary>
    private void OnSessionChanged()
    {
        // When the session ends on its own while the dialog is open and no stop was requested, the message turns
        // definitive.
        if (IsOpen && !IsStopping && !_session.IsCleaning && !IsFinished)
        {
            Message = Finished;
            IsFinished = true;
        }
    }

    // While a stop request is in flight, neither continuing nor a second stop is offered.
    private bool CanAct() => !IsStopping;

    [RelayCommand(CanExecute = nameof(CanAct))]
    private void Continue() => IsOpen = false;

    /// <summary>
    /// There is no CanExecute, so quitting stays offered while a stop is in flight.
    /// </summary>
    [RelayCommand]
    private void Quit() => RequestQuit();

    [RelayCommand(CanExecute = nameof(CanAct))]
    private async Task StopAndQuitAsync()
    {
        IsStopping = true;
        // Re-entries are counted from this stop, so the close is always blocked twice before being
        // granted.
        _attemptsWhileStopping = 0;
        Message = "Arrêt du nettoyage…";

        try
        {
            DrainResult outcome = await _session.CancelAndDrainAsync(_drainBound);

            // Idle means the drain finished within the bound; otherwise the session is awaited
            // until idle, with no bound.
            if (outcome != DrainResult.Idle)
            {
                Message = outcome == DrainResult.AdminStillRunning ? AdminFinishing : StepFinishing;
                CanQuitAnyway = outcome == DrainResult.AdminStillRunning;
                await _session.WhenIdleAsync();
            }

            // The session can be idle while the elevated child still runs, so its exit is awaited
            // separately.
            if (_session.ElevatedChildRunning)
            {
                // This keeps the "quit anyway" warning on screen instead of overwriting it.
                if (!_anywayWarned)
                {
                    Message = AdminFinishing;
                }

                CanQuitAnyway = true;
                await _session.WhenElevatedExitedAsync();
            }
        }
        catch (Exception)
        {
            // A failed stop must not leave the window unable to close.
        }
        finally
        {
            // A QuitAnyway press during the awaits may have quit already, and RequestQuit then
            // does nothing.
            RequestQuit();
        }
    }

    // The first press warns that the elevated child's result will not reach the history; the next press quits.
    [RelayCommand]
    private void QuitAnyway()
    {
        if (!_anywayWarned)
        {
            _anywayWarned = true;
            Message = AnywayWarning;
            QuitAnywayText = "Quitter maintenant";
            return;
        }

        RequestQuit();
    }

    private void RequestQuit()
    {
        if (_quit)
        {
            return;
        }

        // This is set before raising, so a Closing event fired from a handler passes through
        // ShouldBlockClose.
        _quit = true;
        QuitRequested?.Invoke(this, EventArgs.Empty);
    }
}
