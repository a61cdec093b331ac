/*
 * Tests DuplicateFinder's grouping and DuplicateDeletionCheck's verdicts on real files in a
 * temporary tree, with a fixed write time so the Identity seam can treat two files as one. Each
 * verdict case records a group of a, b and c, then alters files before or after Simulate to reach
 * one refusal.
 */
using Lanvaria.Core.Files;
using Lanvaria.Core.Scan;

namespace Lanvaria.Tests.Files;

public class DuplicateRulesTests
{
    private static readonly DateTime Written = new(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Size is above 1 &lt;&lt; 20 (1,048,576), the first value given to DuplicateOptions; the Size
    /// - 1 case alters the very last byte.
    /// </summary>
    private const int Size = 1_100_000;

    /// <summary>
    /// FileProbe reads a file's identity (volume, index) only on Windows. This seam gives each file
    /// one from its write time, so two files written at the same instant stand for one (a hard link).
    /// </summary>
    internal static FileProbe.Info Identity(FileProbe.Info info) => info with { Volume = 1, Index = (ulong)info.LastWrite };

    [Theory]
    [InlineData("a.bin", "b.bin", -1, null, true)]
    [InlineData("a.bin", "b.bin", 10, null, false)]
    [InlineData("a.bin", "b.bin", Size - 1, null, false)]
    [InlineData("a.pak", "b.pak", -1, null, false)]
    [InlineData("a.VPK", "b.VPK", -1, null, false)]
    [InlineData("a.bin", "jeux/b.bin", -1, "jeux", false)]
    public async Task Only_identical_content_outside_the_excluded_extensions_and_games_is_grouped(
        string first, string second, int differAt, string? gameFolder, bool grouped)
    {
        using var tree = new TempTree();
        var data = new byte[Size];
        var a = tree.File(first, data, Written);
        // The buffer is changed after a is written, so b differs from a at that single offset; -1
        // keeps them identical.
        if (differAt >= 0) data[differAt] = 1;
        var b = tree.File(second, data, Written);

        var found = await new DuplicateFinder().FindDetailedAsync(
            [new FileEntry(a, Size, Size, Written), new FileEntry(b, Size, Size, Written)],
            new DuplicateOptions(1 << 20, ExcludedRoots: gameFolder is null ? null : [tree.PathOf(gameFolder)]),
            null, default);

        Assert.Equal(grouped, found.Groups.Count == 1);
    }

    /// <summary>
    /// Ticking one copy keeps another. Ticking all three, or a file outside the group, is refused
    /// and names no kept copy.
    /// </summary>
    [Theory]
    [InlineData("b", null, null, null, "a")]
    [InlineData("a", null, null, null, "b")]
    [InlineData("a,b,c", null, DuplicateDeletionCheck.AllSelected, DuplicateDeletionCheck.AllSelected, null)]
    [InlineData("x", null, DuplicateDeletionCheck.NotFromSearch, DuplicateDeletionCheck.NotFromSearch, null)]
    [InlineData("b", "other-content", DuplicateDeletionCheck.NotIdentical, DuplicateDeletionCheck.NotIdentical, "a")]
    [InlineData("b", "rewritten", DuplicateDeletionCheck.Changed, DuplicateDeletionCheck.Changed, "a")]
    [InlineData("b", "hard-link", DuplicateDeletionCheck.SameFile, DuplicateDeletionCheck.SameFile, "a")]
    [InlineData("b", "removable", DuplicateDeletionCheck.NoRecycleBin, DuplicateDeletionCheck.NoRecycleBin, "a")]
    [InlineData("b", "kept-changed", null, DuplicateDeletionCheck.KeptChanged, "a")]
    public void Verdict_keeps_an_unticked_identical_copy_and_rechecks_it_before_deleting(
        string ticked, string? change, string? refusal, string? beforeDelete, string? kept)
    {
        using var tree = new TempTree();
        string Write(string name, int minutes, byte fill = 3) => tree.File(name + ".bin", 200_000, Written.AddMinutes(minutes), fill);
        var paths = new Dictionary<string, string>
        {
            ["a"] = Write("a", 0),
            ["b"] = change == "hard-link" ? Write("b", 0) : Write("b", 1, change == "other-content" ? (byte)4 : (byte)3),
            ["c"] = Write("c", 2),
            ["x"] = Write("x", 3),
        };
        var records = DuplicateDeletionCheck.Record([new DuplicateGroup(200_000, [paths["a"], paths["b"], paths["c"]])], default);
        // b is rewritten after Record, so its recorded state no longer holds.
        if (change == "rewritten") Write("b", 5);
        // The second argument answers false for every path in the removable case, which the
        // verdict reports as NoRecycleBin.
        var check = new DuplicateDeletionCheck(records, _ => change != "removable") { InfoFilter = Identity };

        var selected = ticked.Split(',').Select(n => paths[n]).ToList();
        var verdict = check.Simulate(selected, null, default);
        // a is rewritten after Simulate, so the verdict still keeps a and only BeforeDelete sees
        // the change.
        if (change == "kept-changed") Write("a", 9);

        Assert.Equal(refusal, verdict.Refusal(selected[0]));
        Assert.Equal(kept is null ? null : paths[kept], verdict.KeptCopy(selected[0]));
        Assert.Equal(beforeDelete, check.BeforeDelete(verdict, selected[0]));
        // NotIdentical holds the ticked path only in the other-content case.
        Assert.Equal(refusal == DuplicateDeletionCheck.NotIdentical, verdict.NotIdentical.Contains(selected[0]));
    }
}
