/*
 * Turns a list of pending Windows Update titles into a check result. WindowsUpdateSearch builds
 * that list by querying the Windows Update COM API on a dedicated STA thread, bounded by a timeout
 * and a cancellation token. Failed maps an exception from the search to an Inconnu result and
 * gives a TimeoutException its own summary.
 */
using System.Runtime.InteropServices;

namespace Lanvaria.Core.Checkup;

public static class PendingUpdatesCheck
{
    public const string Id = "windows-updates";
    public const string Title = "Mises à jour Windows en attente";

    public static CheckResult Evaluate(IReadOnlyList<string> pending)
    {
        if (pending.Count == 0)
        {
            return new CheckResult(Id, Title, CheckState.Ok, "Aucune mise à jour en attente",
                "Windows et ses pilotes proposés par Windows Update sont à jour.", "Rien à faire.");
        }

        // Only the plural suffix changes: one update gives "1 mise à jour", three give "3 mises à
        // jour".
        string s = pending.Count > 1 ? "s" : "";
        return new CheckResult(Id, Title, CheckState.Conseil, $"{pending.Count} mise{s} à jour en attente",
            "Des correctifs de sécurité, de stabilité ou de pilotes ne sont pas encore installés. Ce n'est pas urgent, mais choisis un moment où tu ne joues pas : l'installation peut demander un redémarrage.",
            "Paramètres → Windows Update → Rechercher des mises à jour → Télécharger et installer, puis redémarre quand Windows te le demande. Les pilotes facultatifs sont dans Paramètres → Windows Update → Options avancées → Mises à jour facultatives.");
    }

    // The search is the step users hit the most: offline, with the Windows Update service stopped, the call fails
    // even though nothing is wrong with their PC — say so instead of a raw exception message.
    public static CheckResult Failed(Exception ex) => new(Id, Title, CheckState.Inconnu,
        ex is TimeoutException
            ? "Impossible à vérifier : la recherche de mises à jour a pris trop de temps"
            : "Impossible à vérifier : Windows Update n'a pas répondu",
        "Lanvaria n'a pas pu savoir s'il reste des mises à jour (réseau coupé, service Windows Update arrêté…) : rien n'indique un problème.",
        "Ouvre Paramètres → Windows Update : la page indique elle-même si des mises à jour sont en attente.");
}

// Search criteria: an update still to be installed and not hidden.
public sealed class WindowsUpdateSearch : IPendingUpdates
{
    public const string Criteria = "IsInstalled=0 and IsHidden=0";

    // Windows Update's COM API, reached through its ProgID and driven from dynamic. It is an apartment-threaded
    // component, so the search runs on a dedicated background thread marked STA.
    public async Task<IReadOnlyList<string>> SearchAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Checking the token before creating the thread means an already-cancelled call starts no
        // search.
        ct.ThrowIfCancellationRequested();
        // Continuations run asynchronously so the awaiting code does not resume on the STA thread
        // that completes the source.
        TaskCompletionSource<IReadOnlyList<string>> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Thread thread = new(() =>
        {
            // Every exception, COM errors included, is carried into the task so the awaiting
            // caller sees it.
            try { tcs.TrySetResult(SearchBlocking()); }
            catch (Exception ex) { tcs.TrySetException(ex); }
        })
        { IsBackground = true, Name = "Lanvaria.WindowsUpdateSearch" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // WaitAsync throws TimeoutException or OperationCanceledException to the caller but does
        // not stop the thread. Being a background thread, it does not keep the process alive.
        return await tcs.Task.WaitAsync(timeout, ct).ConfigureAwait(false);
    }

    private static IReadOnlyList<string> SearchBlocking()
    {
        // A null type means the ProgID is not registered on this machine.
        Type type = Type.GetTypeFromProgID("Microsoft.Update.Session")
            ?? throw new InvalidOperationException("Windows Update indisponible sur ce PC");
        // Each COM object is held in an object variable so the finally block can release all of
        // them, in reverse order of creation, even when a later call throws. The dynamic aliases
        // only drive the calls.
        object? session = null, searcher = null, results = null, updates = null;
        try
        {
            session = Activator.CreateInstance(type) ?? throw new InvalidOperationException("Windows Update indisponible");
            dynamic search = session;
            searcher = search.CreateUpdateSearcher();
            dynamic searching = searcher;
            results = searching.Search(Criteria);
            dynamic found = results;
            updates = found.Updates;
            dynamic list = updates;
            int count = list.Count;
            List<string> titles = new(count);
            for (int i = 0; i < count; i++)
            {
                object? update = null;
                try
                {
                    update = list[i];
                    dynamic item = update;
                    // A null title becomes "(sans titre)", and each item is released as soon as
                    // its title is copied.
                    titles.Add((string?)item.Title ?? "(sans titre)");
                }
                finally
                {
                    Release(update);
                }
            }
            return titles;
        }
        finally
        {
            Release(updates);
            Release(results);
            Release(searcher);
            Release(session);
        }
    }

    private static void Release(object? com)
    {
        try
        {
            // Nulls and non-COM objects are skipped, and FinalReleaseComObject drops the wrapper's
            // reference count to zero at once. The swallowed exceptions keep this cleanup from
            // masking the search's own exception.
            if (com is not null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidComObjectException) { }
    }
}
