/*
 * Checks how the drive list is built from WMI rows. A fake query answers the volume, physical-disk
 * and partition queries with values typed as WMI returns them. Volumes are matched to disks by
 * drive letter, giving each card its size, kind and health. When the storage namespace throws, the
 * volumes still come back with kind and health unknown.
 */
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Common;
using Lanvaria.Core.Drives;

namespace Lanvaria.Tests.Scan;

public class DriveInfoServiceTests
{
    /// <summary>Answers the three queries of DriveInfoService with rows typed as WMI gives them.</summary>
    private sealed class DriveRows(bool storageAnswers) : IWmiQuery
    {
        public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql) =>
            wql.Contains("Win32_LogicalDisk") ? [Row("D:", "Jeux", 2_000UL, 500UL), Row("C:", "", 1_000UL, 250UL), Row("E:", null, 300UL, 100UL)]
            : !storageAnswers ? throw new InvalidOperationException("espace de noms absent")
            : wql.Contains("MSFT_PhysicalDisk")
                ? [new Dictionary<string, object?> { ["DeviceId"] = "0", ["MediaType"] = (ushort)4, ["HealthStatus"] = (ushort)0 },
                   new Dictionary<string, object?> { ["DeviceId"] = "1", ["MediaType"] = (ushort)3, ["HealthStatus"] = (ushort)1 }]
                : [new Dictionary<string, object?> { ["DriveLetter"] = 'c', ["DiskNumber"] = 0u },
                   new Dictionary<string, object?> { ["DriveLetter"] = 'D', ["DiskNumber"] = 1u },
                   new Dictionary<string, object?> { ["DriveLetter"] = '\0', ["DiskNumber"] = 0u }];

        private static Dictionary<string, object?> Row(string id, string? label, ulong size, ulong free) =>
            new() { ["DeviceID"] = id, ["VolumeName"] = label, ["Size"] = size, ["FreeSpace"] = free };
    }

    [Fact]
    public void Fixed_drives_come_in_letter_order_with_size_kind_and_health()
    {
        var cards = new DriveInfoService(new DriveRows(storageAnswers: true)).GetFixedDrives();

        // Sorted by letter, each root gets a trailing backslash and the ulong sizes become longs.
        Assert.Equal([("C:\\", 1_000L, 250L), ("D:\\", 2_000L, 500L), ("E:\\", 300L, 100L)], cards.Select(c => (c.Root, c.Total, c.Free)));
        // C: takes disk 0's row (SSD, Bon), D: takes disk 1's (HDD, Avertissement), and E: with no
        // partition row stays unknown with empty health.
        Assert.Equal([("SSD", HealthState.Normal, "Bon"), ("HDD", HealthState.Warning, "Avertissement"), ("Type inconnu", HealthState.Unknown, "")],
            cards.Select(c => (DriveStatus.Kind(c), DriveStatus.Health(c), c.Health)));
        // Empty and null labels both give just the letter in brackets.
        Assert.Equal(["(C:)", "Jeux (D:)", "(E:)"], cards.Select(DriveStatus.Title));

        // Without the storage namespace the volumes still show, with kind and health unknown.
        Assert.Equal([("C:\\", "Inconnu", HealthState.Unknown), ("D:\\", "Inconnu", HealthState.Unknown), ("E:\\", "Inconnu", HealthState.Unknown)],
            new DriveInfoService(new DriveRows(storageAnswers: false)).GetFixedDrives().Select(c => (c.Root, c.Kind, DriveStatus.Health(c))));
    }
}
