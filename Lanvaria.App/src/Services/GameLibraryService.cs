using Lanvaria.Core.Common;
using Lanvaria.Core.Games;
using Lanvaria.Core.Software;

namespace Lanvaria.App.Services;

/// <summary>La bibliothèque de jeux de la machine, chargée une fois et partagée entre les pages.</summary>
public sealed class GameLibraryService : IGameLibraryService
{
    private readonly Func<GameLibrary> _factory;
    private readonly object _gate = new();
    private Task<GameLibraryResult>? _task;

    public GameLibraryService(Func<GameLibrary> factory)
    {
        _factory = factory;
    }

    public static GameLibraryService ForCurrentMachine()
        => new(() =>
        {
            var registry = new WindowsRegistryReader();
            return GameLibrary.ForCurrentMachine(
                registry,
                new InstalledProgramsProvider(registry),
                Array.Empty<string>());
        });

    public GameLibraryResult? Current { get; private set; }
    public event EventHandler? Changed;

    /// <summary>
    /// Le chargement en cours ou le dernier réussi ; un nouveau chargement part
    /// s'il n'y en a aucun, si le dernier a échoué ou si <paramref name="refresh"/>
    /// le demande.
    /// </summary>
    public Task<GameLibraryResult> GetAsync(bool refresh, CancellationToken ct)
    {
        Task<GameLibraryResult> task;
        lock (_gate)
        {
            var current = _task;
            // A running load is reused whatever refresh says, so concurrent callers share one
            // load. A finished load is reused only if it succeeded and no refresh was asked.
            // Faulted and cancelled loads are always retried.
            var reuse = current is not null
                && (!current.IsCompleted || (!refresh && current.IsCompletedSuccessfully));
            if (!reuse)
                _task = LoadAsync();
            task = _task!;
        }
        // ct only ends this caller's wait. The shared load carries on and still updates Current.
        return task.WaitAsync(ct);
    }

    /// <summary>Oublie le dernier chargement terminé ; un chargement en cours reste.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            // A running load is kept, so Invalidate never causes two loads at once.
            if (_task is { IsCompleted: true })
                _task = null;
        }
    }

    private async Task<GameLibraryResult> LoadAsync()
    {
        // The library is rebuilt by the factory on every load, on a pool thread, and the load
        // itself cannot be cancelled.
        var result = await Task.Run(() => _factory().GetAllAsync(CancellationToken.None)).ConfigureAwait(false);
        // Current changes only on success. Changed may be raised off the UI thread.
        Current = result;
        try
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            // Un abonné qui échoue n'annule pas le chargement.
        }
        return result;
    }
}
