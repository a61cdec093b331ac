/*
 * Runs an external executable, given by a fully qualified path, with its pipes decoded in the
 * system OEM code page, and returns the exit code, the captured stdout and a status. RunAsync
 * rejects a blank or relative path and an already-cancelled token before anything starts. It then
 * closes stdin and drains stdout and stderr on background tasks, with stdout going into a
 * StringBuilder guarded by a lock. It waits for exit under a token that links the caller's
 * cancellation to the timeout. On cancellation, KillTree ends the whole process tree, and the
 * status tells a caller cancel apart from a timeout.
 */
using System.Text;

namespace Lanvaria.Core.Common;

/// <summary>
/// Exécution de processus avec lecture des sorties, timeout et annulation.
/// Les sorties sont décodées en OEM car cmd, reg et wmic écrivent en OEM :
/// décoder en UTF-8 casserait les accents sous Windows.
/// </summary>
public sealed class ProcessRunner : IProcessRunner
{
    /// <summary>
    /// Counted in characters, not bytes: 4 * 1024 * 1024 = 4,194,304 chars.
    /// </summary>
    public const int DefaultMaxOutputChars = 4 * 1024 * 1024;

    private readonly int _maxChars;
    /// <summary>
    /// Resolved once per process; falls back to UTF-8 when the code-page provider or the kernel32
    /// entry point cannot be used.
    /// </summary>
    private static readonly Lazy<Encoding> Oem = new(() =>
    {
        try
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding((int)GetOEMCP());
        }
        catch (Exception ex) when (ex is ArgumentException
                                         or NotSupportedException
                                         or DllNotFoundException
                                         or EntryPointNotFoundException)
        {
            return Encoding.UTF8;
        }
    });

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern uint GetOEMCP();

    public ProcessRunner(int maxOutputChars = DefaultMaxOutputChars)
    {
        // Clamped so the limit is at least one character; 0 or a negative value keeps just 1 char.
        _maxChars = Math.Max(1, maxOutputChars);
    }

    private static Encoding OemEncoding() => Oem.Value;

    public async Task<ProcessResult> RunAsync(string exe, string? args, TimeSpan timeout, CancellationToken ct)
    {
        // Relative names are refused, so no PATH or current-directory search ever picks the
        // executable; they are reported as NotFound without starting anything.
        if (string.IsNullOrWhiteSpace(exe) || !Path.IsPathFullyQualified(exe))
            return new ProcessResult(-1, "", ProcessStatus.NotFound);
        if (ct.IsCancellationRequested)
            return new ProcessResult(-1, "", ProcessStatus.Cancelled);

        var psi = new System.Diagnostics.ProcessStartInfo(exe, args ?? "")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Environment.SystemDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            StandardOutputEncoding = OemEncoding(),
            StandardErrorEncoding  = OemEncoding(),
        };
        System.Diagnostics.Process? p;
        try { p = System.Diagnostics.Process.Start(psi); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                         or InvalidOperationException
                                         or FileNotFoundException
                                         or DirectoryNotFoundException
                                         or UnauthorizedAccessException
                                         or PlatformNotSupportedException)
        { return new ProcessResult(-1, "", ProcessStatus.NotFound); }

        if (p is null) return new ProcessResult(-1, "", ProcessStatus.NotFound);
        using var owned = p;

        // stdin fermé : les commandes lancées qui demandent "appuyez sur une touche"
        // lisent EOF immédiatement au lieu de pendre jusqu'au timeout.
        try { p.StandardInput.Close(); } catch (IOException) { }

        var sb = new StringBuilder();
        var truncated = false;

        // Lecture en continu : sans elle, les tampons pipe se remplissent et
        // l'enfant se bloque. stdout est conservé jusqu'à la limite de
        // caractères (au-delà, la sortie est marquée tronquée); stderr est
        // seulement vidé.
        async Task ReadAsync(StreamReader reader, bool keep)
        {
            var buf = new char[4096];
            try
            {
                int n;
                while ((n = await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                {
                    if (!keep) continue;
                    lock (sb)
                    {
                        // Example: limit 10, 8 chars kept, 4 read, so room is 2 and 2 chars are
                        // appended with truncated set. Later reads find room 0 and append nothing,
                        // but the loop keeps reading so the pipe stays drained.
                        var room = _maxChars - sb.Length;
                        if (n > room) truncated = true;
                        if (room > 0) sb.Append(buf, 0, Math.Min(n, room));
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException
                                          or InvalidOperationException) { /* flux coupé : sortie partielle */ }
        }

        var stdoutTask = Task.Run(() => ReadAsync(p.StandardOutput, keep: true));
        var stderrTask = Task.Run(() => ReadAsync(p.StandardError, keep: false));

        using var timeoutCts = new CancellationTokenSource();
        // A zero, negative or infinite timeout arms nothing, so only the caller's token can end
        // the wait.
        if (timeout > TimeSpan.Zero && timeout != Timeout.InfiniteTimeSpan)
            timeoutCts.CancelAfter(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);

        var status = ProcessStatus.Completed;
        try
        {
            await p.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // When both tokens fired, caller cancellation takes precedence over TimedOut.
            status = ct.IsCancellationRequested ? ProcessStatus.Cancelled : ProcessStatus.TimedOut;
            KillTree(p);
            // After the kill, waits at most 5 s for the exit to register, then carries on.
            try { await p.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch (TimeoutException) { /* abandonné plutôt que pendu */ }
        }

        // Readers get 2 s after exit to reach end of stream; whatever was collected by then is
        // returned.
        try { await Task.WhenAll(stdoutTask, stderrTask).WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
        catch (TimeoutException) { /* abandonné */ }

        int exitCode;
        // A timed-out or cancelled run always reports -1, even if the process did exit.
        try { exitCode = status == ProcessStatus.Completed ? p.ExitCode : -1; }
        catch (InvalidOperationException) { exitCode = -1; }
        string output;
        // Locked because an abandoned reader may still be appending after the 2 s wait.
        lock (sb) output = sb.ToString();
        return new ProcessResult(exitCode, output, status, truncated);
    }

    private static void KillTree(System.Diagnostics.Process p)
    {
        // Failures such as the process having already exited are ignored; the caller has already
        // chosen the status.
        try { p.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException
                                        or System.ComponentModel.Win32Exception
                                        or NotSupportedException) { }
    }
}
