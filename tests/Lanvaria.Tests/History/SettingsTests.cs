/*
 * Checks the settings page against the SQLite settings store. Exclusions and the two numeric
 * settings are edited through the page, saved in the background and read back both from a fresh
 * repository and from a second page. Out-of-range or malformed numbers are refused with an error
 * and leave the stored value unchanged.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.History;

public class SettingsTests
{
    /// <summary>
    /// Each call builds a new store over the same database, so a second page reads only what was
    /// saved.
    /// </summary>
    private static SettingsViewModel Page(LanvariaDb db, IFolderPicker picker) =>
        new(new RepositorySettingsStore(new SettingsRepository(db)), picker, new ShellLog(), new HistoryStatus(), rulesDirectory: "rules");

    [Fact]
    public async Task Exclusions_and_the_two_settings_are_saved_and_read_back()
    {
        using var tree = new TempTree();
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var picker = new Picker();
        var vm = Page(db, picker);
        await vm.PageShownAsync();
        // The defaults are 6 months and 30 days.
        Assert.Equal(("6", "30"), (vm.StaleMonthsText, vm.InstallerDaysText));

        vm.StaleMonthsText = "12";
        vm.InstallerDaysText = "90";
        var videos = tree.Dir("Vidéos");
        var games = tree.Dir("Jeux");
        // Adds videos, then games twice, then a folder that does not exist; the error left is the
        // last one's.
        foreach (var folder in new[] { videos, games, games, tree.PathOf("Absent") })
        {
            picker.Next = folder;
            vm.AddExclusionCommand.Execute(null);
        }
        Assert.Equal("Ce dossier n'existe pas (ou plus) : choisis un dossier existant.", vm.ExclusionError);
        // The duplicate is kept once, and the list is ordered by path, so Jeux comes before
        // Vidéos.
        Assert.Equal([games, videos], vm.Exclusions.Select(e => e.Path));
        // Removes videos, the second row.
        vm.Exclusions[1].RemoveCommand.Execute(null);
        picker.Next = games;
        vm.AddExclusionCommand.Execute(null);
        Assert.Equal("Ce dossier est déjà exclu.", vm.ExclusionError);
        // Saving runs in the background, so it is awaited before the database is read.
        await vm.Saving;

        var repo = new SettingsRepository(db);
        Assert.Equal((12, 90), (repo.StaleGameMonths, repo.InstallerMaxAgeDays));
        Assert.Equal([games], repo.Exclusions);
        var again = Page(db, picker);
        await again.PageShownAsync();
        Assert.Equal(("12", "90"), (again.StaleMonthsText, again.InstallerDaysText));
        Assert.Equal([games], again.Exclusions.Select(e => e.Path));
    }

    [Theory]
    [InlineData(true, "1", true)]
    [InlineData(true, "36", true)]
    [InlineData(true, "0", false)]
    [InlineData(true, "37", false)]
    [InlineData(true, "+12", false)]
    [InlineData(false, "7", true)]
    [InlineData(false, "365", true)]
    [InlineData(false, "6", false)]
    [InlineData(false, "366", false)]
    public async Task Out_of_bounds_values_are_refused_and_not_saved(bool months, string text, bool accepted)
    {
        using var tree = new TempTree();
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var vm = Page(db, new Picker());
        await vm.PageShownAsync();
        if (months) vm.StaleMonthsText = text; else vm.InstallerDaysText = text;
        await vm.Saving;

        var repo = new SettingsRepository(db);
        // A refused value leaves the default, 6 months or 30 days, in the store.
        Assert.Equal(accepted ? int.Parse(text) : months ? 6 : 30, months ? repo.StaleGameMonths : repo.InstallerMaxAgeDays);
        Assert.Equal(accepted ? null : months ? SettingsViewModel.MonthsError : SettingsViewModel.DaysError,
            months ? vm.StaleMonthsError : vm.InstallerDaysError);
    }
}
