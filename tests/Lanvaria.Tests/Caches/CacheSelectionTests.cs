/*
 * Tests how scanned cache findings become a cleaning selection. IsDefaultSelected decides what the
 * page ticks after a scan. The confirmation dialog totals each plan of a cache selection.
 * BuildSelection sorts findings into a permanent plan, a recycle-only plan, an administrator
 * request, recycle-bin drives and info-only rules. Two helpers build minimal rules and findings,
 * so each case changes only the field it checks.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

namespace Lanvaria.Tests.Caches;

public class CacheSelectionTests
{
    /// <summary>
    /// The id is also used as the name. The only path names an environment variable %ABSENT_id%.
    /// Only an InfoOnly rule gets the command text "cmd"; every other mode gets null.
    /// </summary>
    private static CacheRule Rule(string id, RuleMode mode = RuleMode.Contents, RiskLevel risk = RiskLevel.Safe,
        bool admin = false, bool permanent = true) =>
        new(id, id, "Applications", [$"%ABSENT_{id}%\\Cache"], "d", risk, true, "c", [], mode == RuleMode.InfoOnly ? "cmd" : null,
            admin, permanent, mode);

    /// <summary>
    /// One target whose two size arguments both take size. Its count is 1 for a non-zero size and 0
    /// otherwise, so a size of 0 gives a finding with nothing to clean. running lists the process
    /// names found open.
    /// </summary>
    private static CacheFinding Finding(CacheRule rule, string path, long size, params string[] running) =>
        new(rule, [new CacheTarget(path, true, size, size, size > 0 ? 1 : 0, false)], running, []);

    /// <summary>What the page ticks by itself after a scan: only safe caches that clean something,
    /// without administrator rights and without a program holding them open.</summary>
    [Theory]
    [InlineData(RuleMode.Contents, RiskLevel.Safe, false, false, 100, true)]
    [InlineData(RuleMode.Contents, RiskLevel.Decide, false, false, 100, false)]
    [InlineData(RuleMode.Folder, RiskLevel.Risky, false, false, 100, false)]
    [InlineData(RuleMode.Contents, RiskLevel.Safe, true, false, 100, false)]
    [InlineData(RuleMode.Contents, RiskLevel.Safe, false, true, 100, false)]
    [InlineData(RuleMode.Contents, RiskLevel.Safe, false, false, 0, false)]
    [InlineData(RuleMode.RecycleBin, RiskLevel.Safe, false, false, 100, false)]
    [InlineData(RuleMode.InfoOnly, RiskLevel.Safe, false, false, 100, false)]
    public void Default_selection_takes_only_safe_free_user_caches(RuleMode mode, RiskLevel risk, bool admin, bool running, long size, bool expected)
    {
        // Each row changes one condition of the first row (safe, Contents, no admin, nothing
        // running, 100 bytes). Only that first row expects a tick.
        var finding = Finding(Rule("r", mode, risk, admin), @"C:\Users\u\AppData\Local\R\Cache", size, running ? ["steam"] : []);
        Assert.Equal(expected, CleaningSession.IsDefaultSelected(finding));
    }

    /// <summary>A cache clean carries no plan metadata: each group of its confirmation still totals its rows.</summary>
    [Fact]
    public void Confirmation_of_a_cache_clean_totals_each_group()
    {
        // A one-item, contents-only plan with kind "caches" and the given method, without further
        // metadata.
        static CleanPlan Plan(DeleteMethod method, string path, long size) =>
            new("caches", "Nettoyage des caches", [new CleanItem(path, true, size, true)], method, false, []);
        // The permanent plan holds 12_288 bytes and the recycle-bin plan holds 1_500, so the total
        // passed is 13_788. The other arguments are null! or empty because only the groups are
        // checked.
        var selection = new CacheSelection(Plan(DeleteMethod.Permanent, @"C:\Users\u\AppData\Local\A\Cache", 12_288),
            Plan(DeleteMethod.RecycleBin, @"C:\Users\u\AppData\Local\B\Cache", 1_500), DeleteMethod.Permanent, null!, [], [], [], 13_788, []);
        // The link's first callback throws, so any use of it by the dialog fails the test.
        var link = new DialogLink(_ => throw new InvalidOperationException(), () => default, () => { });

        var dialog = new CleanConfirmViewModel(new CleanPreview(PreviewKind.Selection, selection, true, 1, [], []),
            link, new ShellLog(), _ => Task.FromResult(false));

        // The recycle-bin group comes first, even though the selection gives the permanent plan
        // first. A null Subtotal maps to -1, so a group without a subtotal fails the comparison.
        Assert.Equal([("Envoyés à la corbeille", 1_500L), ("Supprimés définitivement", 12_288L)],
            dialog.Groups.Select(g => (g.Title, g.Subtotal ?? -1)));
    }

    [WindowsFact]
    public void Selection_splits_permanent_recycle_only_admin_bin_and_info_only()
    {
        // The Windows folder, the user profile, Program Files and the personal folders. Documents
        // is the only personal folder, and it is what leaves out "c".
        var ctx = new GuardContext(@"C:\Windows", @"C:\Users\u", @"C:\Program Files", [@"C:\Users\u\Documents"]);
        var guard = new PathGuard(ctx);
        // Empty variables and no fixed drives. BuildSelection works only from the findings passed
        // to it.
        var scanner = new CacheScanner(new PathExpander(new Dictionary<string, string>(), [], []), guard, ctx, _ => [], fixedDrives: []);
        const string a = @"C:\Users\u\AppData\Local\A\Cache", b = @"C:\Users\u\AppData\Local\B\Cache";
        const string mine = @"C:\Users\u\Documents\Cache", windowsTemp = @"C:\Windows\Temp";
        var findings = new[]
        {
            Finding(Rule("a"), a, 1_000),
            Finding(Rule("b", risk: RiskLevel.Decide, permanent: false), b, 2_000, "bapp"),
            Finding(Rule("c"), mine, 100),
            Finding(Rule("adm", admin: true), windowsTemp, 300),
            new CacheFinding(Rule("bin", RuleMode.RecycleBin), [new(@"C:\", true, 500, 500, 2, false), new(@"D:\", true, 0, 0, 0, false)], [], []),
            new CacheFinding(Rule("info", RuleMode.InfoOnly), [], [], []),
        };

        // Permanent deletion is asked for. Rule "b" forbids it, so b cannot join a's plan.
        var permanent = scanner.BuildSelection(findings, permanentRequested: true);

        Assert.Equal(DeleteMethod.Permanent, permanent.UserPlan.Method);
        // c is under Documents and left out. adm needs administrator rights and goes to
        // AdminRequest. So only a stays in the user's permanent plan.
        Assert.Equal(new[] { a }, permanent.UserPlan.Items.Select(i => i.Path));
        // A rule that forbids permanent deletion stays in a recycle-bin plan of its own.
        Assert.Equal(DeleteMethod.RecycleBin, permanent.UserPlanRecycleOnly.Method);
        Assert.Equal(new[] { b }, permanent.UserPlanRecycleOnly.Items.Select(i => i.Path));
        Assert.Equal(new[] { windowsTemp }, permanent.AdminRequest.Paths);
        // D:\ has 0 bytes, so only C:\ is listed for emptying.
        Assert.Equal(new[] { @"C:\" }, permanent.RecycleBinDrives);
        Assert.Equal("info", Assert.Single(permanent.InfoOnly).Rule.Id);
        Assert.Equal(new[] { "bapp" }, permanent.ProcessesToClose);
        // 500 bytes from the C:\ recycle bin, plus 1_000, 2_000 and 300, gives 3_800. The 100
        // bytes under Documents and the info-only rule with no targets add nothing.
        Assert.Equal(500 + 1_000 + 2_000 + 300, permanent.TotalEstimatedBytes);
        // A personal folder is never proposed, and the preview says so.
        Assert.Contains(permanent.NoteItems, n => n.Kind == SelectionNoteKind.LeftOut && n.Path == mine);

        var recycle = scanner.BuildSelection(findings, permanentRequested: false);

        Assert.Equal(DeleteMethod.RecycleBin, recycle.UserPlan.Method);
        // In a recycle-bin run, b no longer needs a plan of its own and joins a.
        Assert.Equal(new[] { a, b }, recycle.UserPlan.Items.Select(i => i.Path));
        Assert.Null(recycle.UserPlanRecycleOnly);
    }
}
