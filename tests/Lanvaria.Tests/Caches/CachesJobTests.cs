/*
 * Runs the caches page end to end on a temporary tree. A demo caches.json is written, a
 * CleaningSession and CachesViewModel are wired with an inline dispatcher, and a scripted dialog
 * confirms. The page's primary command runs twice: first it scans, then it previews, confirms and
 * cleans. The test then checks the files on disk, the fresh rescan and the journal. Off Windows it
 * checks instead that the page says cleaning is unavailable and that nothing is deleted or
 * journaled.
 */
using Lanvaria.App.Elevation;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Storage;
using CleanConfirmViewModel = Lanvaria.App.ViewModels.CleanConfirmViewModel;

namespace Lanvaria.Tests.Caches;

public class CachesJobTests
{
    [Fact]
    public async Task Demo_rules_are_scanned_previewed_and_cleaned_permanently_into_the_journal()
    {
        using var tree = new TempTree();
        // Cache holds 4096 + 8192 bytes. Logs and Keep give the rules a folder they may not touch
        // and one no rule names.
        tree.File("Cache/a.bin", 4096);
        tree.File("Cache/sub/b.bin", 8192);
        tree.File("Logs/l.log", 1000);
        tree.File("Keep/k.txt", 10);
        // The rules reach the test tree through an environment variable, as %LOCALAPPDATA% would.
        var variable = "LANVARIA_TEST_" + Guid.NewGuid().ToString("N");
        // On Windows the root passes through PathExpander.ToLongPath before it becomes the
        // variable's value.
        Environment.SetEnvironmentVariable(variable, OperatingSystem.IsWindows() ? PathExpander.ToLongPath(tree.Root) : tree.Root);
        // demo-logs is risk "decide", folder mode and not permanent. It is found but not ticked,
        // so Logs must survive.
        var demo = tree.Dir("lanvaria-demo-1");
        File.WriteAllText(Path.Combine(demo, "caches.json"), RuleJson.File(
            RuleJson.Rule("demo-cache", $"%{variable}%\\Cache"),
            RuleJson.Rule("demo-logs", $"%{variable}%\\Logs", risk: "decide", mode: "folder", permanent: false)));
        // Migrate runs before the repository is built on this database.
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        var journal = new JournalRepository(db);

        // Joined as App.BuildServices does, with the test's dispatcher and confirmation dialog.
        var session = new CleaningSession(
            new MachineCleaningBootstrap(journal, demo),
            new LauncherElevatedCleanRunner(new ElevationLauncher(journal)),
            new ShellRecycleBinEmptier(new RecycleBinCleaner(new ShellRecycleBin(), journal)),
            new ProcessCloser(),
            new InlineDispatcher());
        var confirm = new ConfirmPermanently();
        var vm = new CachesViewModel(session, confirm, new ShellActions(), new InlineDispatcher());

        await vm.InitializeAsync();
        Assert.Equal(new[] { "demo-cache", "demo-logs" }, session.Rules.Select(r => r.Id));
        Assert.True(vm.IsDemoRules);
        Assert.Null(session.RulesError);

        if (!OperatingSystem.IsWindows())
        {
            // Past this point the job needs the path guard, which only drive-letter paths can
            // build: the page says the cleaning is unavailable and nothing is scanned or deleted.
            Assert.Equal(MachineCleaningBootstrap.GuardUnavailable, vm.Unavailable);
            await vm.PrimaryCommand.ExecuteAsync(null);
            Assert.False(vm.HasScanned);
            Assert.Equal(PageAnalysisOutcome.Unavailable, await vm.AnalyzeForAllAsync(CancellationToken.None));
            Assert.True(File.Exists(tree.PathOf("Cache/a.bin")));
            Assert.Empty(journal.Operations(null, null));
            return;
        }

        await vm.PrimaryCommand.ExecuteAsync(null); // « Analyser les caches »
        Assert.Null(vm.Unavailable);
        // 4096 + 8192 = 12_288 for the cache rule, and 1_000 for the logs rule.
        Assert.Equal(12_288, session.Findings.Single(f => f.Rule.Id == "demo-cache").SizeOnDisk);
        Assert.Equal(1_000, session.Findings.Single(f => f.Rule.Id == "demo-logs").SizeOnDisk);
        Assert.Equal(new[] { "demo-cache" }, session.Selected); // only the safe rule is ticked at first

        // After a scan, the same command goes on to clean. The scripted dialog switches it to
        // permanent deletion before confirming.
        await vm.PrimaryCommand.ExecuteAsync(null); // « Nettoyer… » : preview, confirmation, clean
        var plan = confirm.Dialog!.Preview.Selection.UserPlan;
        Assert.Equal(DeleteMethod.Permanent, plan.Method);
        var item = Assert.Single(plan.Items);
        // Contents only: the Cache folder is kept and everything inside it goes.
        Assert.True(item.ContentsOnly);
        Assert.EndsWith(@"\Cache", item.Path);

        // a.bin and sub (with b.bin) are deleted. Cache itself, Logs and Keep are left in place.
        Assert.False(File.Exists(tree.PathOf("Cache/a.bin")));
        Assert.False(Directory.Exists(tree.PathOf("Cache/sub")));
        Assert.True(Directory.Exists(tree.PathOf("Cache")));
        Assert.True(File.Exists(tree.PathOf("Logs/l.log")));
        Assert.True(File.Exists(tree.PathOf("Keep/k.txt")));
        Assert.True(vm.Outcome!.FreedBytes > 0);
        Assert.True(session.Findings.Single(f => f.Rule.Id == "demo-cache").IsEmpty); // scanned again

        var operation = Assert.Single(journal.Operations(null, null));
        Assert.Equal("caches", operation.Kind);
        // Three entries: the two files and the emptied sub folder. The kept Cache folder is not an
        // entry.
        Assert.Equal(3, operation.SuccessCount); // a.bin, sub\b.bin, sub
        Assert.All(journal.Query(null, null), row => Assert.True(row.Success && row.Method == DeleteMethod.Permanent));
    }

    /// <summary>Ticks « Supprimer définitivement », waits for the new preview, then confirms.</summary>
    private sealed class ConfirmPermanently : IConfirmDialogService
    {
        public CleanConfirmViewModel? Dialog { get; private set; }

        /// <summary>
        /// PermanentRequested rebuilds the preview. Awaiting Rebuilding first makes the
        /// confirmation apply to the permanent plan, and Dialog keeps it for the assertions.
        /// </summary>
        public async Task<bool> ShowAsync(CleanConfirmViewModel dialog)
        {
            Dialog = dialog;
            dialog.PermanentRequested = true;
            await dialog.Rebuilding;
            dialog.ConfirmCommand.Execute(null);
            return dialog.IsConfirmed;
        }
    }
}
