/*
 * Checks the guard that stands between the close request and a running clean. While the clean
 * runs, the guard blocks closing and opens its question. From there the user can continue, stop
 * the clean and quit, or quit once the clean ends by itself. CleanInProgress supplies a clean held
 * open on its elevated step. With honoursCancel set to false, the helper ignores cancellation, and
 * the guard later offers a two-step quit anyway. Every test counts QuitRequested to prove the app
 * is asked to quit exactly once.
 */
using Lanvaria.App.ViewModels;

namespace Lanvaria.Tests.Shell;

public class CloseGuardTests
{
    /// <summary>
    /// Polls at most 500 times, 10 ms apart (about 5 s), then asserts, so a condition that never
    /// comes fails instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++) await Task.Delay(10);
        Assert.True(condition());
    }

    [Fact]
    public async Task Closing_during_a_clean_asks_then_stops_the_clean_and_quits()
    {
        var clean = new CleanInProgress(honoursCancel: true);
        var guard = new CloseGuardViewModel(clean.Session, TimeSpan.FromSeconds(10));
        var quits = 0;
        guard.QuitRequested += (_, _) => quits++;
        // With no clean running, nothing blocks closing.
        Assert.False(guard.ShouldBlockClose());

        var execution = await clean.StartAsync();
        Assert.True(clean.Session.IsCleaning);
        Assert.True(guard.ShouldBlockClose());
        Assert.True(guard.IsOpen);
        Assert.Equal(CloseGuardViewModel.Running, guard.Message);

        // Continue only hides the question. The clean keeps running and a later close is blocked
        // again.
        guard.ContinueCommand.Execute(null);
        Assert.False(guard.IsOpen);
        Assert.True(clean.Session.IsCleaning);

        Assert.True(guard.ShouldBlockClose());
        // The helper honours cancellation, so stopping ends the clean. Its execution reports
        // Cancelled and quit is raised once.
        await guard.StopAndQuitCommand.ExecuteAsync(null);
        Assert.Equal(1, quits);
        Assert.False(clean.Session.IsCleaning);
        Assert.True((await execution).Cancelled);
        Assert.False(guard.ShouldBlockClose());
    }

    [Fact]
    public async Task A_clean_ending_on_its_own_turns_the_question_into_quit()
    {
        var clean = new CleanInProgress(honoursCancel: true);
        var guard = new CloseGuardViewModel(clean.Session, TimeSpan.FromSeconds(10));
        var quits = 0;
        guard.QuitRequested += (_, _) => quits++;
        var execution = await clean.StartAsync();
        Assert.True(guard.ShouldBlockClose());

        // Completing the elevated step ends the clean with no cancel, and the open question
        // switches to its finished message.
        clean.Finish();
        Assert.False((await execution).Cancelled);
        Assert.True(guard.IsFinished);
        Assert.Equal(CloseGuardViewModel.Finished, guard.Message);
        guard.QuitCommand.Execute(null);
        Assert.Equal(1, quits);
    }

    [Fact]
    public async Task Quit_anyway_warns_once_while_the_elevated_helper_runs_on()
    {
        var clean = new CleanInProgress(honoursCancel: false);
        // The helper ignores cancellation here, so stopping cannot end the clean. The 50 ms span
        // is how long the guard waits before offering quit anyway.
        var guard = new CloseGuardViewModel(clean.Session, TimeSpan.FromMilliseconds(50));
        var quits = 0;
        guard.QuitRequested += (_, _) => quits++;
        await clean.StartAsync();
        Assert.True(guard.ShouldBlockClose());

        var stopping = guard.StopAndQuitCommand.ExecuteAsync(null);
        await Until(() => guard.CanQuitAnyway);
        Assert.Equal(CloseGuardViewModel.AdminFinishing, guard.Message);
        Assert.False(guard.ContinueCommand.CanExecute(null));

        // The first quit anyway only shows a warning. The second one raises the single quit.
        guard.QuitAnywayCommand.Execute(null);
        Assert.Equal(CloseGuardViewModel.AnywayWarning, guard.Message);
        Assert.Equal(0, quits);
        guard.QuitAnywayCommand.Execute(null);
        Assert.Equal(1, quits);

        // The helper ending later must not raise quit a second time.
        clean.Finish();
        await stopping;
        Assert.Equal(1, quits);
    }
}
