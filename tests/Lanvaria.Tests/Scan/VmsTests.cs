/*
 * Checks the virtual machines page against the shared disk scan. The page reports Unavailable
 * until a scan has results. It then lists only the disk image files, biggest first, and sums their
 * sizes. A text file and an ISO are skipped even though one is the largest file. Opening a row
 * hands the image's full path to the shell.
 */
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;

namespace Lanvaria.Tests.Scan;

public class VmsTests
{
    [Fact]
    public async Task Vms_lists_the_disk_images_the_scan_found_biggest_first_and_opens_their_folder()
    {
        using var bench = new ScanBench();
        var t = bench.Tree;
        var ubuntu = t.File("VMware/Ubuntu/ubuntu.vmdk", 2_000_000);
        var win = t.File("Hyper-V/win11.VHDX", 3_000_000);
        t.File("Hyper-V/notes.txt", 4_000_000);
        t.File("iso/debian.iso", 2_500_000);
        bench.Drives.Roots.Add(t.Root);
        var shell = new ShellLog();
        var vm = new VmsViewModel(bench.Session, shell, new InlineDispatcher());
        // No scan has run yet, so the page has nothing to read and reports Unavailable rather than
        // an empty list.
        Assert.Equal(PageAnalysisOutcome.Unavailable, await vm.AnalyzeForAllAsync());

        // The page's "Analyser" button starts the shared disk scan.
        vm.ScanToggleCommand.Execute(null);
        Assert.Equal("Annuler", vm.ScanButtonText);
        // Waits for the session to stop scanning, checking again on each StateChanged event.
        await GlobalAnalysis.WhenAsync(() => !bench.Session.IsScanning, h => bench.Session.StateChanged += h, h => bench.Session.StateChanged -= h);

        Assert.Equal(PageAnalysisOutcome.Done, await vm.AnalyzeForAllAsync());
        // The 3 MB VHDX comes before the 2 MB VMDK. The format is upper-cased whatever the
        // extension's case.
        Assert.Equal([(win, "VHDX"), (ubuntu, "VMDK")], vm.Disks.Select(d => (d.FullPath, d.Format)));
        // The sum covers only the two images: 3,000,000 + 2,000,000.
        Assert.Equal(5_000_000, vm.TotalBytes);
        Assert.StartsWith("2 images disque · ", vm.SummaryText);
        // Disks[1] is the smaller Ubuntu image. OpenInExplorer receives that image's file path.
        vm.OpenFolderCommand.Execute(vm.Disks[1]);
        Assert.Equal([ubuntu], shell.Opened);
    }
}
