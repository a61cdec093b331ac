/*
 * Drives the duplicates page through FileTabsHarness: each test writes files into a temporary
 * tree, scans it, opens one tab, and checks that tab's rows and the byte count of the recoverable
 * source. The duplicate and installer tests then build the deletion check that the session would
 * arm from the same search and query it directly. The last test selects a tab before any scan and
 * checks that the scan's end fills it.
 */
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Files;

namespace Lanvaria.Tests.Files;

/// <summary>
/// The three tabs of the duplicates page, from the page's search to the check that the preview
/// runs before each deletion. The preview itself needs a PathGuard, which only builds from
/// drive-letter paths (Windows): here CleaningSession.CanRunPlans stays false.
/// </summary>
public class FileTabsTests
{
    /// <summary>
    /// This fixed write time is shared by the duplicate files. The copy is written one minute
    /// later, so the two files differ in time but not in content.
    /// </summary>
    private static readonly DateTime Written = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task Duplicate_search_groups_identical_copies_and_keeps_the_one_left_unticked()
    {
        using var h = new FileTabsHarness();
        // This file has the same size and fill byte as the copy, so the two are identical.
        // autre.mov has the same size but another fill byte, so the search must not group by size
        // alone.
        var kept = h.Tree.File("photos/vacances.mov", 1_200_000, Written, fill: 7);
        var copy = h.Tree.File("sauvegarde/vacances.mov", 1_200_000, Written.AddMinutes(1), fill: 7);
        h.Tree.File("sauvegarde/autre.mov", 1_200_000, Written, fill: 8);
        await h.OpenAsync(FileTab.Duplicates);

        // The first size option is picked before the search runs, and the test relies on it
        // letting these 1,200,000-byte files through.
        h.Vm.SelectedMinSize = h.Vm.MinSizeOptions[0];
        await h.Vm.SearchDuplicatesAsync();

        // There is exactly one group, holding the two identical copies; the other file of the same
        // size is left out.
        var group = Assert.Single(h.Vm.Groups);
        Assert.Equal(new[] { kept, copy }.Order(), group.Copies.Select(c => c.Path).Order());
        // There are two copies of 1,200,000 bytes and one is kept, so the wasted space is one
        // copy: 1,200,000.
        Assert.Equal(1_200_000, group.Wasted);
        Assert.True(h.Recoverable.IsMeasured);
        // The recoverable bytes count the 1,200,000 only when at least one copy is unprotected,
        // and 0 when every copy is protected.
        Assert.Equal(group.Copies.Any(c => !c.IsProtected) ? 1_200_000 : 0, h.Recoverable.Bytes);

        // The check CleaningSession.CompleteDuplicateSearch arms from the search, with the seams
        // for what only Windows gives: a file identity and a recycle bin.
        var records = DuplicateDeletionCheck.Record([new DuplicateGroup(group.Size, group.Copies.Select(c => c.Path).ToList())], default);
        // The check is built from the records of that single group, with a predicate that returns
        // true for any path.
        var check = new DuplicateDeletionCheck(records, _ => true) { InfoFilter = DuplicateRulesTests.Identity };
        // Only the copy is simulated for deletion, so photos/vacances.mov stays and can be named
        // as the kept copy.
        var verdict = check.Simulate([copy], null, default);
        Assert.Null(verdict.Refusal(copy));
        Assert.Equal(kept, verdict.KeptCopy(copy));
        // BeforeDelete has no objection either: one of two identical copies may go while the other
        // remains.
        Assert.Null(check.BeforeDelete(verdict, copy));
    }

    [Fact]
    public async Task Archive_extracted_beside_it_is_found_and_a_lone_one_or_one_in_a_game_is_not()
    {
        // This root is made outside the harness tree because FolderScanSource reads it directly,
        // so the test deletes it itself.
        var root = Directory.CreateTempSubdirectory("lanvaria-").FullName;
        // The helper creates the parent folders, then writes a zero-filled file of the given size.
        void Write(string relative, int size)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[size]);
        }
        try
        {
            // mods.zip has a folder of the same name beside it, seule.zip has none, and carte.zip
            // has one but sits under steam, which is passed below as a game folder.
            Write("jeux/mods.zip", 2_000_000);
            Write("jeux/mods/pack.bin", 1_500_000);
            Write("jeux/seule.zip", 2_000_000);
            Write("steam/carte.zip", 2_000_000);
            Write("steam/carte/data.bin", 1_500_000);
            using var h = new FileTabsHarness(new FolderScanSource(root), Path.Combine(root, "steam"));
            await h.OpenAsync(FileTab.Archives);

            // A single row remains: the archive with an extracted folder beside it and outside any
            // game folder.
            var row = Assert.Single(h.Vm.ArchiveRows);
            Assert.Equal(Path.Combine(root, "jeux", "mods.zip"), row.Path);
            // The related path is the sibling folder named like the archive without its .zip
            // extension.
            Assert.Equal(Path.Combine(root, "jeux", "mods"), row.RelatedPath);
            Assert.Equal(2_000_000, row.Size);
            // The row's 2,000,000 bytes count as recoverable unless the row is protected.
            Assert.Equal(row.IsProtected ? 0 : 2_000_000, h.Recoverable.Bytes);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public async Task Installers_in_Downloads_older_than_the_set_age_are_found_and_pass_the_check()
    {
        using var h = new FileTabsHarness();
        // The 60-day age set here is what both the page and the check below must use.
        h.Settings.InstallerMaxAgeDays = 60;
        var now = DateTime.UtcNow;
        // Only the first of these four files is expected: recent.msi is 10 days old, notes.txt is
        // not an installer, and vieux.exe lies in a subfolder of Downloads.
        h.Tree.File("Downloads/ancien-setup.exe", 5_000, now.AddDays(-90));
        h.Tree.File("Downloads/recent.msi", 5_000, now.AddDays(-10));
        h.Tree.File("Downloads/notes.txt", 5_000, now.AddDays(-90));
        h.Tree.File("Downloads/archives/vieux.exe", 5_000, now.AddDays(-90));
        await h.OpenAsync(FileTab.Installers);

        var row = Assert.Single(h.Vm.InstallerRows);
        Assert.Equal("ancien-setup.exe", row.Name);
        // A file 90 days old shows as three months.
        Assert.Equal("il y a 3 mois", row.AgeText);
        Assert.Equal(60, h.Vm.InstallerDays);
        Assert.Equal(row.IsProtected ? 0 : 5_000, h.Recoverable.Bytes);

        // The check the preview runs, armed by the session for the search's folder and age.
        var found = InstallerFinder.Find(h.Cleaning.DownloadsFolder!, 60, now).ToList();
        var check = h.Cleaning.CompleteInstallerSearch(found).Check;
        Assert.Null(check.Refusal(row.Path));
        // recent.msi was never in the found list, so the check refuses it as not from the search,
        // whatever its age.
        Assert.Equal(InstallerDeletionCheck.NotFromSearch, check.Refusal(h.Tree.PathOf("Downloads/recent.msi")));
    }

    [Fact]
    public async Task Tab_shown_during_a_scan_is_computed_when_the_scan_ends()
    {
        using var h = new FileTabsHarness();
        h.Tree.File("Downloads/ancien-setup.exe", 5_000, DateTime.UtcNow.AddDays(-90));
        // The page is initialized and the installer tab selected before any scan has run.
        await h.Vm.InitializeAsync();
        h.Vm.SelectedTabIndex = (int)FileTab.Installers;
        await h.Vm.TabComputation;

        await h.Scans.StartAsync(); // « Analyser » with the tab shown
        // The scan's end makes the page compute the shown tab again, and this second await waits
        // for that new computation.
        await h.Vm.TabComputation;

        Assert.Equal("ancien-setup.exe", Assert.Single(h.Vm.InstallerRows).Name);
    }
}
