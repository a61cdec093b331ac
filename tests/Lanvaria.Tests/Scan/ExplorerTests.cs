/*
 * Checks the disk explorer page over a real scan of a temporary tree. The folder rows expand and
 * collapse in place, and the top-files and extension lists come from the same result. The treemap
 * descends, climbs and jumps through a breadcrumb. Shell actions go to the shell service. An
 * exclusion added from the page is skipped by the next scan. A second check lays out the
 * squarified treemap and groups the items past a limit.
 */
using Lanvaria.App.Controls;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Scan;

namespace Lanvaria.Tests.Scan;

public class ExplorerTests
{
    [Fact]
    public async Task Explorer_shows_tree_lists_and_treemap_and_its_exclusion_is_skipped_by_the_next_scan()
    {
        using var bench = new ScanBench();
        var t = bench.Tree;
        var film = t.File("videos/film.mkv", 3_000_000);
        var clip = t.File("videos/clip.mkv", 2_000_000);
        t.File("docs/note.txt", 1_000);
        t.File("docs/deep/rapport.pdf", 1_500_000);
        t.File("README", 10);
        t.Dir("vide");
        bench.Drives.Roots.Add(t.Root);
        var shell = new ShellLog();
        var vm = new ExplorerViewModel(bench.Session, bench.Settings, shell, new InlineDispatcher());

        await bench.Session.StartAsync();

        // The tree opens on the disk's first level, biggest first.
        Assert.Equal(["root", "videos", "docs", DirNodeViewModel.SmallFilesName, "vide"], vm.Rows.Select(r => r.Name));
        var docs = vm.Rows[2];
        vm.ToggleCommand.Execute(docs);
        var deep = vm.Rows[3];
        // Opening docs inserts deep and a small-files row for note.txt just below it.
        Assert.Equal(["deep", DirNodeViewModel.SmallFilesName], vm.Rows.Skip(3).Take(2).Select(r => r.Name));
        vm.ToggleCommand.Execute(deep);
        Assert.Equal(8, vm.Rows.Count);
        // Closing docs closes what was open under it: opened again, deep shows closed.
        vm.ToggleCommand.Execute(docs);
        // Closing docs also removes deep's row, leaving the first five rows.
        Assert.Equal(5, vm.Rows.Count);
        vm.ToggleCommand.Execute(docs);
        Assert.Equal((7, false), (vm.Rows.Count, deep.IsExpanded));

        Assert.Equal([film, clip], vm.Top50.Take(2).Select(f => f.FullPath));
        // Shares of 6 501 010 bytes: .mkv 5 000 000 is 76.9 %, shown "77 %"; .pdf 1 500 000 is
        // 23.07 %, shown "23 %"; note.txt and README are under 0.1 %.
        Assert.Equal([(".mkv", "77 %"), (".pdf", "23 %"), (".txt", "< 0,1 %"), ("(aucune)", "< 0,1 %")],
            vm.Extensions.Select(e => (e.Extension, e.ShareText)));

        // The treemap: the disk's folders and its small files; an empty folder has nothing to open.
        var root = vm.TreemapNode!;
        Assert.Equal([("videos", 5_000_000L), ("docs", 1_501_000L), (DirNodeViewModel.SmallFilesName, 10L), ("vide", 0L)],
            vm.TreemapItems.OrderByDescending(i => i.Size).Select(i => (i.Name, i.Size)));
        vm.DescendCommand.Execute(vm.TreemapItems.Single(i => i.Name == "vide").Directory);
        // An empty folder has nothing to open, so the node stays the same.
        Assert.Same(root, vm.TreemapNode);
        vm.DescendCommand.Execute(vm.TreemapItems.Single(i => i.Name == "videos").Directory);
        Assert.Equal([film, clip], vm.TreemapItems.OrderByDescending(i => i.Size).Select(i => i.FullPath));
        Assert.Equal(["root", "videos"], vm.Breadcrumb.Select(n => n.Name));
        vm.ClimbCommand.Execute(null);
        // The second climb starts at the root and leaves it there.
        vm.ClimbCommand.Execute(null);
        Assert.Equal([root], vm.Breadcrumb);
        // Jumping to a deep node from the scan result fills the breadcrumb with its whole path.
        vm.NavigateToCommand.Execute(bench.Session.Results[0].Find(t.PathOf("docs/deep")));
        Assert.Equal(["root", "docs", "deep"], vm.Breadcrumb.Select(n => n.Name));

        vm.CopyPathCommand.Execute(film);
        vm.OpenInExplorerCommand.Execute(clip);
        Assert.Equal([film], shell.Copied);
        Assert.Equal([clip], shell.Opened);

        await vm.AddExclusionCommand.ExecuteAsync(t.PathOf("docs"));
        Assert.Equal(ExplorerViewModel.ExclusionAdded, vm.Info);
        await vm.AddExclusionCommand.ExecuteAsync(clip); // a file of the top 50
        await bench.Session.StartAsync();
        // 6 501 010 minus docs (1 501 000) and clip (2 000 000) leaves 3 000 010.
        Assert.Equal(3_000_010, vm.SelectedResult!.Tree.LogicalSize);
        Assert.DoesNotContain(vm.Rows, r => r.Name == "docs");
        Assert.DoesNotContain(clip, vm.Top50.Select(f => f.FullPath));
    }

    [Fact]
    public void Treemap_lays_a_folder_out_in_proportion_and_groups_the_blocks_past_the_limit()
    {
        var disk = new DirNode("C:", "C:\\", null) { SmallFilesSize = 100, SmallFilesCount = 3 };
        disk.Children.Add(new DirNode("Jeux", "C:\\Jeux", disk) { SizeOnDisk = 600 });
        disk.Children.Add(new DirNode("Vide", "C:\\Vide", disk));
        // The big file is placed straight under the disk, beside its folders and small files.
        disk.BigFiles.Add(new FileEntry("C:\\pagefile.sys", 300, 300, default));
        var items = TreemapItem.ChildrenOf(disk);

        var cells = Treemap.Squarify(items.Select(i => (i, (double)i.Size)).ToList(), 300, 200);

        // The empty folder gets no block; each block's area is its share of the 300 x 200 map.
        Assert.Equal([600L, 300L, 100L], cells.Select(c => c.Item.Size));
        Assert.All(cells, c =>
        {
            // Sizes add to 1 000 over a 60 000 area: Jeux 36 000, pagefile 18 000, small files 6
            // 000.
            Assert.Equal(c.Item.Size / 1000d * 60_000, c.W * c.H, 6);
            Assert.True(c.X >= 0 && c.Y >= 0 && c.X + c.W <= 300 + 1e-9 && c.Y + c.H <= 200 + 1e-9);
        });

        var limited = TreemapItem.Limit(items, 2);
        // Jeux is kept, and the other three (300 + 100 + 0) form one 400-byte remainder.
        Assert.Equal([("Jeux", 600L, false), ("(3 autres)", 400L, true)], limited.Select(i => (i.Name, i.Size, i.IsRemainder)));
    }
}
