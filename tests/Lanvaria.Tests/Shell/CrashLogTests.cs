/*
 * Checks the last-resort error path and the crash log it writes. The handler writes each UI
 * exception to the log and shows a message. After repeated errors it announces a close and waits
 * until no clean is running before shutting down. The log keeps a size cap by dropping its oldest
 * whole entries, and it cuts one oversized entry to fit.
 */
using Lanvaria.App.Services;

namespace Lanvaria.Tests.Shell;

public class CrashLogTests
{
    /// <summary>
    /// Throws for real so the exception carries a stack trace, as one caught by the dispatcher
    /// would.
    /// </summary>
    private static Exception Thrown(string message)
    {
        try { throw new InvalidOperationException(message); }
        catch (Exception e) { return e; }
    }

    [Fact]
    public void An_unhandled_error_is_logged_and_shown_and_a_repeating_one_closes_once_the_clean_ends()
    {
        using var tree = new TempTree();
        var path = Path.Combine(tree.Root, "Lanvaria", "erreurs.log");
        // A fixed clock drives both the log header and the handler, so the timestamp in the log is
        // known.
        var now = new DateTime(2026, 5, 18, 9, 30, 0);
        var shown = new List<string>();
        var shutdowns = 0;
        var cleaning = true;
        // The handler gets the log, a sink for shown messages, a shutdown callback, a probe for
        // whether a clean runs, and the clock.
        var handler = new LastResortHandler(new CrashLog(path, 1024 * 1024, () => now), shown.Add, () => shutdowns++, () => cleaning, () => now);

        // True means the exception is treated as handled and the app carries on.
        Assert.True(handler.OnDispatcherException(Thrown("boum")));
        Assert.Equal([LastResortHandler.ContinueMessage], shown);
        var log = File.ReadAllText(path);
        Assert.StartsWith("=== 2026-05-18 09:30:00", log);
        Assert.Contains(" · Interface\r\nType : System.InvalidOperationException\r\nMessage : boum\r\n", log);

        // Repeats of the same error switch the shown message to closing after the clean. While
        // cleaning is true, shutdown is not called.
        for (var i = 0; i < LastResortHandler.MaxRepeats; i++) handler.OnDispatcherException(Thrown("boum"));
        Assert.Equal(LastResortHandler.ClosingAfterCleanMessage, shown[^1]);
        Assert.Equal(0, shutdowns);
        cleaning = false;
        // Idle is signalled twice once the clean has ended, yet shutdown runs only once.
        handler.NotifyIdle();
        handler.NotifyIdle();
        Assert.Equal(1, shutdowns);
        // Entries are counted by splitting on the marker, so the count is the number of markers in
        // the file.
        Assert.Equal(4, File.ReadAllText(path).Split(CrashLog.EntryMarker).Length - 1);
    }

    [Fact]
    public void The_crash_log_keeps_whole_recent_entries_under_its_cap()
    {
        using var tree = new TempTree();
        var path = Path.Combine(tree.Root, "erreurs.log");
        var log = new CrashLog(path, 4_096);
        // A hundred writes overflow the 4,096-byte cap, and each one must still succeed.
        for (var i = 0; i < 100; i++) Assert.True(log.Write("Interface", new IOException($"erreur n°{i}.")));

        var text = File.ReadAllText(path);
        Assert.True(new FileInfo(path).Length <= 4_096);
        Assert.StartsWith(CrashLog.EntryMarker, text);
        Assert.Contains("erreur n°99.", text);
        // The newest entry stays and the oldest is gone. The file still opens on a marker, so only
        // whole entries were dropped.
        Assert.DoesNotContain("erreur n°0.", text);

        // An entry larger than half the cap is cut, and alone it fills the rotated file.
        Assert.True(log.Write("Interface", new IOException(new string('x', 10_000))));
        text = File.ReadAllText(path);
        // A 10,000-character message is cut to fit within half the cap, 2,048 bytes, and ends with
        // an ellipsis.
        Assert.True(new FileInfo(path).Length <= 2_048);
        Assert.StartsWith(CrashLog.EntryMarker, text);
        Assert.EndsWith("…\r\n\r\n", text);
    }
}
