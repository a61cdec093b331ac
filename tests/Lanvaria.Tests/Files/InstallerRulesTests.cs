/*
 * Checks installer rules outside the page: how the age setting is held to a range, where the age
 * limit falls, and when the deletion check refuses a file it was given.
 */
using Lanvaria.App.Services;
using Lanvaria.Core.Files;

namespace Lanvaria.Tests.Files;

public class InstallerRulesTests
{
    /// <summary>
    /// Values below 7 rise to 7 and values above 365 fall to 365, but 0 and negative values become
    /// 30 rather than the floor of 7.
    /// </summary>
    [Theory]
    [InlineData(3, 7)]
    [InlineData(45, 45)]
    [InlineData(400, 365)]
    [InlineData(0, 30)]
    [InlineData(-1, 30)]
    public void Age_setting_is_held_between_7_and_365_days(int setting, int days) =>
        Assert.Equal(days, new CleaningSession(null!, null!, null!, null!, new InlineDispatcher()) { InstallerMaxAgeDays = () => setting }.InstallerDays);

    /// <summary>
    /// With 0 extra minutes the file is exactly 30 days old and is found. With -1 it is one minute
    /// younger and is not.
    /// </summary>
    [Theory]
    [InlineData(0, true)]
    [InlineData(-1, false)]
    public void Installer_counts_as_old_from_exactly_the_set_age(int minutesOlder, bool found)
    {
        using var tree = new TempTree();
        var now = DateTime.UtcNow;
        tree.File("Downloads/setup.exe", 100, now.AddDays(-30).AddMinutes(-minutesOlder));

        Assert.Equal(found, InstallerFinder.Find(tree.PathOf("Downloads"), 30, now).Any());
    }

    [Fact]
    public void Check_refuses_an_installer_younger_than_the_search_age_or_changed_since()
    {
        using var tree = new TempTree();
        var downloads = tree.PathOf("Downloads");
        tree.File("Downloads/old.exe", 100, DateTime.UtcNow.AddDays(-40));
        tree.File("Downloads/young.exe", 100, DateTime.UtcNow.AddDays(-20));
        // Found with the page's clock 30 days ahead; the check judges the age against now.
        var found = InstallerFinder.Find(downloads, 30, DateTime.UtcNow.AddDays(30)).ToList();
        var check = new InstallerDeletionCheck(downloads, 30, found);
        string PathOf(string name) => found.Single(f => f.FullPath.EndsWith(name)).FullPath;

        Assert.Null(check.Refusal(PathOf("old.exe")));
        Assert.Equal(InstallerDeletionCheck.TooRecent, check.Refusal(PathOf("young.exe")));
        // Rewriting old.exe at 101 bytes keeps its age the same but makes the check refuse it as
        // changed.
        tree.File("Downloads/old.exe", 101, DateTime.UtcNow.AddDays(-40));
        Assert.Equal(InstallerDeletionCheck.Changed, check.Refusal(PathOf("old.exe")));
    }
}
