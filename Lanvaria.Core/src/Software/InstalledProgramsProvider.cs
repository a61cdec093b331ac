using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Software;

/// <summary>
/// Les programmes installés, lus dans les clés de désinstallation (Ajout/Suppression de programmes)
/// de HKLM en vues 64 et 32 bits et de HKCU. La lecture est faite une fois et partagée jusqu'au
/// prochain <see cref="Refresh"/>.
/// </summary>
public sealed class InstalledProgramsProvider
{
    public const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    private static readonly (Hive Hive, string Label)[] Hives =
    [
        (Hive.LocalMachine64, "HKLM 64 bits"),
        (Hive.LocalMachine32, "HKLM 32 bits"),
        (Hive.CurrentUser, "HKCU"),
    ];

    private readonly IRegistryReader _registry;
    private readonly object _lock = new();
    private Snapshot? _snapshot;

    public InstalledProgramsProvider(IRegistryReader registry)
    {
        _registry = registry;
    }

    /// <summary>Oublie la lecture en cache : la suivante relit le registre.</summary>
    public void Refresh()
    {
        lock (_lock)
        {
            _snapshot = null;
        }
    }

    /// <summary>Tous les programmes lus, dans l'ordre des ruches puis des clés.</summary>
    public IReadOnlyList<InstalledProgram> GetAll() => Load().Programs;

    /// <summary>Les dossiers d'installation déclarés et retenus, sans doublons.</summary>
    public IReadOnlyList<string> KnownInstallLocations() =>
        Load().Programs
            .Select(p => p.InstallLocation)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Les clés de désinstallation nommées par un GUID (<c>{…}</c>), comme InstallShield et MSI les créent.</summary>
    public IReadOnlySet<Guid> UninstallGuids()
    {
        var guids = new HashSet<Guid>();
        foreach (var program in Load().Programs)
        {
            if (Guid.TryParse(program.KeyName, out var guid))
            {
                guids.Add(guid);
            }
        }
        return guids;
    }

    /// <summary>Faux si une ruche ou une clé n'a pas pu être lue : un programme a pu être manqué.</summary>
    public bool Complete => Load().Complete;

    public IReadOnlyList<string> Warnings => Load().Warnings;

    private Snapshot Load()
    {
        lock (_lock)
        {
            // Detectors ask concurrently; the registry is read once for all of them.
            return _snapshot ??= Build();
        }
    }

    private Snapshot Build()
    {
        var programs = new List<InstalledProgram>();
        var warnings = new List<string>();
        var complete = true;
        foreach (var (hive, label) in Hives)
        {
            IReadOnlyList<string> keys;
            try
            {
                keys = _registry.SubKeyNames(hive, UninstallKey);
            }
            catch (Exception ex)
            {
                complete = false;
                warnings.Add($"Les programmes installés ({label}) n'ont pas pu être lus : {ex.Message}");
                continue;
            }

            var skipped = 0;
            foreach (var key in keys)
            {
                try
                {
                    programs.Add(Read(hive, key));
                }
                catch (Exception)
                {
                    skipped++;
                }
            }

            if (skipped > 0)
            {
                complete = false;
                warnings.Add(skipped == 1
                    ? $"1 programme installé ({label}) n'a pas pu être lu."
                    : $"{skipped} programmes installés ({label}) n'ont pas pu être lus.");
            }
        }

        return new Snapshot(programs, warnings, complete);
    }

    private InstalledProgram Read(Hive hive, string keyName)
    {
        var key = UninstallKey + @"\" + keyName;
        string? Text(string name) => _registry.GetValue(hive, key, name) switch
        {
            string s when !string.IsNullOrWhiteSpace(s) => s.Trim(),
            _ => null,
        };

        var uninstall = Text("UninstallString");
        var rawLocation = Text("InstallLocation");
        var location = LocationText.Accepted(rawLocation);
        // A location that parses but names a broad folder is dropped, and the fact is kept.
        var broad = location is null && LocationText.CleanFolder(rawLocation) is not null;

        var (name, unresolved) = DisplayName(Text("DisplayName"));
        return new InstalledProgram(
            keyName,
            name,
            Text("Publisher"),
            location,
            uninstall,
            Number(_registry.GetValue(hive, key, "EstimatedSize")) is { } kb and >= 0 ? kb * 1024 : null,
            hive,
            Text("DisplayVersion"),
            Text("DisplayIcon"),
            Text("InstallSource"),
            Number(_registry.GetValue(hive, key, "SystemComponent")) == 1,
            Text("ParentKeyName"),
            DateTime.TryParseExact(Text("InstallDate"), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null,
            location is null ? InferLocation(uninstall) : null,
            Text("QuietUninstallString"))
        {
            LocationIsBroad = broad,
            NameIsResourceReference = unresolved,
        };
    }

    /// <summary>DWORD, QWORD, or a number written as text by a careless installer.</summary>
    private static long? Number(object? value) => value switch
    {
        int i => (uint)i,
        long l => l,
        string s when long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) => n,
        _ => null,
    };

    /// <summary>
    /// The folder of the program the uninstall command runs, when it is precise enough; the
    /// uninstaller of an MSI (msiexec in System32) names no such folder.
    /// </summary>
    private static string? InferLocation(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
        {
            return null;
        }

        string exe;
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            exe = close > 0 ? command[1..close] : command[1..];
        }
        else
        {
            var end = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            exe = end > 0 ? command[..(end + 4)] : command;
        }

        try
        {
            return LocationText.Accepted(Path.GetDirectoryName(exe.Trim()));
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A display name such as <c>@shell32.dll,-9339</c> is a resource reference: it is resolved
    /// through the shell, and flagged when no clean name comes out.
    /// </summary>
    private static (string? Name, bool Unresolved) DisplayName(string? raw)
    {
        if (raw is null || !raw.StartsWith('@'))
        {
            return (raw, false);
        }

        try
        {
            var buffer = new StringBuilder(512);
            if (SHLoadIndirectString(raw, buffer, buffer.Capacity, IntPtr.Zero) == 0)
            {
                var resolved = buffer.ToString().Trim();
                if (resolved.Length > 0 && !resolved.StartsWith('@'))
                {
                    return (resolved, false);
                }
            }
        }
        catch (Exception)
        {
            // No shell to ask: the name stays a reference.
        }

        return (raw, true);
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string pszSource, StringBuilder pszOutBuf, int cchOutBuf, IntPtr ppvReserved);

    private sealed record Snapshot(IReadOnlyList<InstalledProgram> Programs, IReadOnlyList<string> Warnings, bool Complete);
}
