/*
 * Checks the rule files shipped inside the assembly. The cache rules together use every RuleMode
 * and every RiskLevel, include an admin rule that empties folder contents, and give each info-only
 * rule its paths. The orphan, dependency and startup rules are not empty. A missing rules file is
 * written back from the embedded copy.
 */
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;
using Lanvaria.Core.Games;
using Lanvaria.Core.Software;
using Lanvaria.Core.Startup;

namespace Lanvaria.Tests.Rules;

public class ShippedRulesTests
{
    [Fact]
    public void Embedded_rule_files_load_and_cover_every_cache_mode_and_risk()
    {
        var caches = CacheRuleLoader.LoadEmbedded();
        // Every enum value has at least one cache rule, compared as sorted distinct sets.
        Assert.Equal(Enum.GetValues<RuleMode>().OrderBy(m => m), caches.Select(r => r.Mode).Distinct().OrderBy(m => m));
        Assert.Equal(Enum.GetValues<RiskLevel>().OrderBy(r => r), caches.Select(r => r.Risk).Distinct().OrderBy(r => r));
        Assert.Contains(caches, r => r.RequiresAdmin && r.Mode == RuleMode.Contents);
        // An info-only rule shows with the size of what its official command frees.
        Assert.All(caches.Where(r => r.Mode == RuleMode.InfoOnly), r => Assert.NotEmpty(r.Paths));

        Assert.NotEmpty(OrphanRulesLoader.LoadEmbedded().SystemFolders);
        Assert.NotEmpty(DependencyRulesLoader.LoadEmbedded().Tools);
        Assert.NotEmpty(StartupRulesLoader.LoadEmbedded().Rules);
    }

    [Fact]
    public void Missing_rules_file_is_restored_from_the_embedded_copy()
    {
        using var tree = new TempTree();
        // The folder is empty, so LoadDefault has to write the file before it reads it.
        var rules = CacheRuleLoader.LoadDefault(tree.Root);

        var restored = Path.Combine(tree.Root, CacheRuleLoader.DefaultFileName);
        Assert.True(File.Exists(restored));
        // The rules read back match the embedded copy in count.
        Assert.Equal(CacheRuleLoader.LoadEmbedded().Count, rules.Count);
    }
}
