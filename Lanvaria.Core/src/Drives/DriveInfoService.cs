using System.Globalization;
using Lanvaria.Core.Common;
using Lanvaria.Core.Checkup;

namespace Lanvaria.Core.Drives;

/// <summary>
/// Lit les disques fixes par WMI : capacité et place libre dans Win32_LogicalDisk
/// (DriveType = 3), type de support et santé dans MSFT_PhysicalDisk, relié à la lettre par
/// MSFT_Partition. Une lecture du stockage qui échoue laisse le type et la santé inconnus ;
/// un échec de la liste des volumes remonte à l'appelant.
/// </summary>
public sealed class DriveInfoService
{
    private const string Cimv2 = @"root\cimv2";
    private const string StorageScope = @"root\Microsoft\Windows\Storage";

    public const string UnknownKind = "Inconnu";
    public const string HealthyLabel = "Bon";
    public const string WarningLabel = "Avertissement";
    public const string FailingLabel = "Défaillant";

    private readonly IWmiQuery _wmi;

    public DriveInfoService(IWmiQuery wmi) => _wmi = wmi;

    /// <summary>Les volumes fixes, dans l'ordre des lettres.</summary>
    public IReadOnlyList<DriveCard> GetFixedDrives()
    {
        var volumes = _wmi.Query(Cimv2, "SELECT DeviceID, VolumeName, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3");
        var disks = ReadPhysicalDisks();

        var cards = new List<DriveCard>(volumes.Count);
        foreach (var volume in volumes)
        {
            var id = volume.GetValueOrDefault("DeviceID") as string;
            if (string.IsNullOrEmpty(id)) continue;
            var letter = char.ToUpperInvariant(id[0]);
            // A letter without a partition or a physical disk behind it (a virtual or spanned
            // volume) keeps an unknown kind and health.
            disks.TryGetValue(letter, out var disk);
            cards.Add(new DriveCard(
                id.TrimEnd('\\') + @"\",
                volume.GetValueOrDefault("VolumeName") as string,
                KindOf(disk.MediaType),
                ToLong(volume.GetValueOrDefault("Size")),
                ToLong(volume.GetValueOrDefault("FreeSpace")),
                HealthOf(disk.HealthStatus) ?? "",
                HealthOf(disk.HealthStatus) is not null));
        }

        return cards.OrderBy(c => c.Root, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Type de support et santé du disque physique de chaque lettre. Vide quand l'espace de
    /// noms Storage ne répond pas (ancien Windows, service arrêté).
    /// </summary>
    private Dictionary<char, (int? MediaType, int? HealthStatus)> ReadPhysicalDisks()
    {
        var byLetter = new Dictionary<char, (int? MediaType, int? HealthStatus)>();
        try
        {
            var physical = new Dictionary<string, (int? MediaType, int? HealthStatus)>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in _wmi.Query(StorageScope, "SELECT DeviceId, MediaType, HealthStatus FROM MSFT_PhysicalDisk"))
            {
                if (Convert.ToString(row.GetValueOrDefault("DeviceId"), CultureInfo.InvariantCulture) is { Length: > 0 } deviceId)
                    physical[deviceId] = (SystemChecks.ToInt(row.GetValueOrDefault("MediaType")), SystemChecks.ToInt(row.GetValueOrDefault("HealthStatus")));
            }

            foreach (var row in _wmi.Query(StorageScope, "SELECT DriveLetter, DiskNumber FROM MSFT_Partition"))
            {
                var letter = row.GetValueOrDefault("DriveLetter") switch
                {
                    char c => c,
                    ushort u => (char)u,
                    string { Length: > 0 } s => s[0],
                    _ => '\0',
                };
                var number = Convert.ToString(row.GetValueOrDefault("DiskNumber"), CultureInfo.InvariantCulture);
                if (char.IsAsciiLetter(letter) && number is not null && physical.TryGetValue(number, out var disk))
                    byLetter[char.ToUpperInvariant(letter)] = disk;
            }
        }
        catch (Exception)
        {
            byLetter.Clear();
        }

        return byLetter;
    }

    /// <summary>MediaType de MSFT_PhysicalDisk : 3 = HDD, 4 = SSD, 5 = SCM ; 0 = non précisé.</summary>
    private static string KindOf(int? mediaType) => mediaType switch
    {
        3 => "HDD",
        4 or 5 => "SSD",
        _ => UnknownKind,
    };

    /// <summary>HealthStatus de MSFT_PhysicalDisk : 0 = sain, 1 = avertissement, 2 = défaillant ; 5 = inconnu.</summary>
    private static string? HealthOf(int? healthStatus) => healthStatus switch
    {
        0 => HealthyLabel,
        1 => WarningLabel,
        2 => FailingLabel,
        _ => null,
    };

    private static long ToLong(object? value)
    {
        try { return value is null ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return 0; }
    }
}
