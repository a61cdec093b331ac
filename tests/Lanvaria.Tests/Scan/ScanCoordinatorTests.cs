using Lanvaria.Core.Scan;

namespace Lanvaria.Tests.Scan;

public class ScanCoordinatorTests
{
    [Fact]
    public async Task Scan_gives_folder_sizes_biggest_files_and_extension_totals()
    {
        using var tree = new TempTree();
        tree.File("videos/film.mkv", 3_000_000);
        tree.File("videos/clip.mkv", 2_000_000);
        tree.File("docs/note.txt", 1_000);
        tree.File("docs/deep/rapport.pdf", 1_500_000);
        tree.File("README", 10);

        var results = await new ScanCoordinator().ScanAllAsync(
            [tree.Root], new HashSet<string>(), progress: null, CancellationToken.None);

        var result = Assert.Single(results);
        Assert.Equal(tree.Root, result.Root);
        Assert.Equal(5, result.Tree.FileCount);
        Assert.Equal(6_501_010, result.Tree.LogicalSize);
        Assert.Equal(5_000_000, result.Find(tree.PathOf("videos"))!.LogicalSize);
        Assert.Equal(1_501_000, result.Tree.Children.Single(c => c.Name == "docs").LogicalSize);

        Assert.Equal(["film.mkv", "clip.mkv", "rapport.pdf", "note.txt", "README"],
            result.Top50.OrderByDescending(f => f.LogicalSize).Select(f => f.FullPath[(f.FullPath.LastIndexOf('\\') + 1)..]));
        var mkv = result.Extensions.Single(e => e.Extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(2, mkv.Count);
        Assert.True(mkv.SizeOnDisk >= 5_000_000);
        Assert.Contains(result.Extensions, e => e.Extension == "(aucune)" && e.Count == 1);
    }

    [Fact]
    public async Task Excluded_folder_is_skipped()
    {
        using var tree = new TempTree();
        tree.File("keep/a.bin", 2_000);
        var skipped = tree.Dir("skip");
        tree.File("skip/b.bin", 5_000);

        var results = await new ScanCoordinator().ScanAllAsync(
            [tree.Root], new HashSet<string> { skipped }, null, CancellationToken.None);

        Assert.Equal(2_000, results[0].Tree.LogicalSize);
    }
}
