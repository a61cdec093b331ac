/*
 * Runs a leftover search over a demo tree from start to end. A folder whose name matches an
 * installed program and a system folder are not proposed, while an orphan folder and one later
 * excluded are. The exclusion is saved to settings and hides that folder from the next search.
 * Deleting the remaining folder then goes through the confirmation dialog on Windows and is
 * refused elsewhere.
 */
using Lanvaria.App.Services;

namespace Lanvaria.Tests.Leftovers;

public class LeftoverJobTests
{
    [Fact]
    public async Task Search_proposes_the_uninstalled_programs_folder_keeps_the_exclusion_and_previews_its_deletion()
    {
        using var stage = new LeftoverStage("Zephyr Notes");
        var leftover = stage.Folder("Roaming", "OldTool");
        // Matches the installed "Zephyr Notes" program, so it is not proposed.
        stage.Folder("Roaming", "Zephyr Notes");
        stage.Folder("Roaming", "Microsoft");
        var excluded = stage.Folder("Local", "Castlebrook");
        var vm = stage.ViewModel;

        await vm.SearchAsync();

        Assert.Null(vm.Error);
        Assert.True(vm.Result!.SnapshotComplete);
        // Only the orphan and the folder about to be excluded are proposed.
        Assert.Equal(new[] { excluded, leftover }.Order(), vm.Rows.Select(r => r.Path).Order());

        await vm.ExcludeAsync(vm.Rows.Single(r => r.Path == excluded));
        await vm.SearchAsync();

        var row = Assert.Single(vm.Rows);
        Assert.Equal(leftover, row.Path);
        Assert.Contains(excluded, stage.Settings.Exclusions);

        row.IsSelected = true;
        // With a row selected, the primary command previews the deletion and asks for
        // confirmation.
        await vm.PrimaryCommand.ExecuteAsync(null);

        if (OperatingSystem.IsWindows())
        {
            var dialog = Assert.Single(stage.Dialogs.Shown);
            // The confirmed plan holds just the selected folder, and it is gone afterwards.
            Assert.Equal(leftover, Assert.Single(dialog.Preview.Selection.UserPlan.Items).Path);
            Assert.False(Directory.Exists(leftover));
        }
        else
        {
            // The guard is built from the Windows folders and accepts drive-letter paths only:
            // here the session refuses the preview and nothing is touched.
            Assert.Equal(MachineCleaningBootstrap.GuardUnavailable, vm.Error);
            Assert.Empty(stage.Dialogs.Shown);
            Assert.True(Directory.Exists(leftover));
        }
    }
}
