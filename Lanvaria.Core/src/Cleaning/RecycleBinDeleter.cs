using Lanvaria.Core.Common;
using Microsoft.Win32;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// A null MaxBytes means no usable limit is known; the deleter then applies its fallback threshold.
/// </summary>
public sealed record RecycleBinConfig(bool Disabled, long? MaxBytes);

/// <summary>
/// Reads the Recycle Bin configuration. NukeOnDelete and MaxCapacity are PER DRIVE
/// (<c>...\BitBucket\Volume\{guid}</c>), not global: trusting the C: settings for a file on D: would let the
/// shell silently erase it permanently. The bin counts as disabled when the NoRecycleFiles policy is set
/// (HKCU or HKLM) or the user's global NukeOnDelete is set. An unreadable volume configuration yields null,
/// for which the caller applies its fallback capacity limit.
/// </summary>
public sealed class RegistryRecycleBinInfo : IRecycleBinInfo
{
    private const string VolumeKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\";
    private readonly Func<RegistryHive, string, string, object?> _read;
    private readonly Func<string, string?> _guid;

    public RegistryRecycleBinInfo(Func<RegistryHive, string, string, object?>? readValue = null,
        Func<string, string?>? volumeGuid = null)
    {
        _read = readValue ?? ReadRegistry;
        _guid = volumeGuid ?? VolumeGuid;
    }

    private static object? ReadRegistry(RegistryHive hive, string key, string name)
    {
        try { using var b = RegistryKey.OpenBaseKey(hive, RegistryView.Default); using var k = b.OpenSubKey(key); return k?.GetValue(name); }
        // Any read failure means the value is unknown.
        catch (Exception) { return null; }
    }

    private const string PolicyKey = @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer";
    private const string GlobalKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket";

    private static unsafe string? VolumeGuid(string driveRoot)
    {
        try
        {
            // A volume name of the form \\?\Volume{guid}\ plus its terminating null fits in 64
            // chars.
            var buf = new char[64];
            bool ok;
            fixed (char* p = buf) ok = NativeMethods.GetVolumeNameForVolumeMountPoint(driveRoot, p, (uint)buf.Length);
            if (!ok) return null;
            // The unused tail of the buffer is zeros and must not reach the brace search.
            var s = new string(buf).TrimEnd('\0');
            var open = s.IndexOf('{');
            var close = s.IndexOf('}');
            // Only the braced GUID is kept, because the per-volume subkey is named by it; without
            // both braces the configuration is unknown.
            return open >= 0 && close >= open ? s[open..(close + 1)] : null;
        }
        // A failed lookup means this drive's Recycle Bin configuration is unknown, which the caller treats with its fallback limit.
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only a non-zero DWORD counts; a missing value, or one of any other type, reads as not set.
    /// </summary>
    private bool IsSet(RegistryHive hive, string key, string name) => _read(hive, key, name) is int v && v != 0;

    public RecycleBinConfig? Get(string driveRoot)
    {
        // Checked before the volume lookup, so a disabled bin is reported even for a drive whose
        // GUID cannot be resolved.
        if (IsSet(RegistryHive.CurrentUser, PolicyKey, "NoRecycleFiles")
            || IsSet(RegistryHive.LocalMachine, PolicyKey, "NoRecycleFiles")
            || IsSet(RegistryHive.CurrentUser, GlobalKey, "NukeOnDelete"))
            return new RecycleBinConfig(true, null); // bin disabled by policy or globally

        var guid = _guid(driveRoot);
        if (guid is null) return null;
        var nuke = _read(RegistryHive.CurrentUser, VolumeKey + guid, "NukeOnDelete");
        var cap = _read(RegistryHive.CurrentUser, VolumeKey + guid, "MaxCapacity");
        // One of the two values is enough to build a configuration; a missing MaxCapacity leaves
        // MaxBytes null.
        if (nuke is null && cap is null) return null; // no volume config
        var disabled = nuke is int n && n != 0;
        // MaxCapacity is in MiB: 5000 gives 5_242_880_000 bytes. Widening to long before
        // multiplying avoids int overflow; zero or negative gives no limit.
        var max = cap is int m && m > 0 ? (long)m * 1024 * 1024 : (long?)null;
        return new RecycleBinConfig(disabled, max);
    }
}

/// <summary>Sends files and directories to the Recycle Bin through <see cref="Microsoft.VisualBasic.FileIO.FileSystem"/>; a cancelled operation is rethrown as <see cref="RecycleBinRefusedException"/>.</summary>
public sealed class VisualBasicRecycleShell : IRecycleShellOps
{
    public void SendFile(string path)
    {
        // ThrowException turns a cancelled shell operation into OperationCanceledException, which
        // is rethrown below as a refusal.
        try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException); }
        catch (OperationCanceledException ex) { throw new RecycleBinRefusedException(ex); }
    }

    public void SendDirectory(string path)
    {
        try { Microsoft.VisualBasic.FileIO.FileSystem.DeleteDirectory(path, Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin, Microsoft.VisualBasic.FileIO.UICancelOption.ThrowException); }
        catch (OperationCanceledException ex) { throw new RecycleBinRefusedException(ex); }
    }
}

/// <summary>
/// Moves entries to the Recycle Bin. Whole directories (<see cref="VerifiedEntry.WholeTree"/>) are sent with
/// <c>DeleteDirectory</c>, files with <c>DeleteFile</c>; both are refused when <see cref="VerifiedEntry.CapacitySize"/>
/// exceeds the drive's configured maximum, when the drive's bin is disabled, or when the drive has no bin.
/// <see cref="CanSendWholeTree"/> runs the same checks without sending anything.
/// A directory that is not sent as a whole tree is deleted permanently through its handle.
/// </summary>
public sealed class RecycleBinDeleter : IDeleter
{
    private readonly IRecycleBinInfo _info;
    private readonly IRecycleShellOps _shell;
    private readonly IProcessElevation _elevation;
    private readonly Func<bool> _interactive;
    private readonly Func<string, bool> _fixed;
    /// <summary>
    /// Per-root cache for the deleter's lifetime, null results included; registry changes made
    /// later are not seen.
    /// </summary>
    private readonly Dictionary<string, RecycleBinConfig?> _configs = new(StringComparer.OrdinalIgnoreCase);
    private long _unknownCapacityThreshold;

    /// <summary>
    /// 1024³ bytes.
    /// </summary>
    public const long UnknownCapacityThreshold = 1_073_741_824L; // 1 GiB — fallback capacity ceiling when volume config is unknown.

    public RecycleBinDeleter(IRecycleBinInfo? info = null, IRecycleShellOps? shell = null,
        IProcessElevation? elevation = null, Func<bool>? userInteractive = null,
        Func<string, bool>? isFixedDrive = null, long unknownCapacityThreshold = UnknownCapacityThreshold)
    {
        _unknownCapacityThreshold = unknownCapacityThreshold;
        _info = info ?? new RegistryRecycleBinInfo();
        _shell = shell ?? new VisualBasicRecycleShell();
        _elevation = elevation ?? ProcessElevation.Instance;
        _interactive = userInteractive ?? (() => Environment.UserInteractive);
        _fixed = isFixedDrive ?? IsFixedDrive;
    }

    public DeleteMethod Method => DeleteMethod.RecycleBin;

    /// <summary>Null when usable. Elevated sessions never use the Recycle Bin, and a non-interactive session cannot use it either.</summary>
    public string? UnavailableReason => !_elevation.IsElevated
        ? (_interactive() ? null : "Session non interactive : la corbeille n'est pas disponible (Windows supprimerait définitivement).")
        : "La corbeille n'est jamais utilisée en mode administrateur : suppression définitive uniquement.";

    /// <summary>Only fixed drives have a Recycle Bin; a drive that cannot be queried counts as having none.</summary>
    private static bool IsFixedDrive(string root)
    {
        try { return new DriveInfo(root).DriveType == DriveType.Fixed; }
        catch (Exception) { return false; }
    }

    public bool CanSendWholeTree(string path, long size) => UnavailableReason is null && Fits(path, size) is null;

    private CleanFailureException? Fits(string path, long size)
    {
        var root = Path.GetPathRoot(path) ?? "";
        // A relative path has no root, and a UNC or removable root is not fixed; both are refused
        // before any registry read.
        if (root.Length == 0 || !_fixed(root))
            return new CleanFailureException(CleanFailure.RecycleBinUnavailable, "Ce volume n'a pas de corbeille (disque amovible ou réseau) : choisis la suppression définitive.");
        if (!_configs.TryGetValue(root, out var cfg)) _configs[root] = cfg = _info.Get(root);
        // A disabled bin refuses any size. A known maximum is exceeded only strictly (size == max
        // fits); otherwise the fallback threshold applies.
        var over = (cfg is not null && cfg.Disabled)
            || (cfg?.MaxBytes is { } max ? size > max : size > _unknownCapacityThreshold);
        return over ? new(CleanFailure.TooLargeForRecycleBin, "Trop volumineux pour la corbeille (ou corbeille désactivée) : choisis la suppression définitive pour cet élément.") : null;
    }

    public DeleteMethod Delete(VerifiedEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Checked again here: the conditions may have changed since the entry was planned.
        if (UnavailableReason is { } why)
            throw new CleanFailureException(CleanFailure.RecycleBinUnavailable, why);
        // A directory that is not sent as a whole tree is deleted permanently through its own handle.
        if (entry.IsDirectory && !entry.WholeTree)
        {
            // The mark is set while the handle is still open; only then is the handle released.
            HandleFs.MarkForDelete(entry.Handle);
            entry.Handle.Dispose();
            return DeleteMethod.Permanent;
        }
        // The entry's own handle is released before the shell move, which would otherwise be refused.
        var fit = Fits(entry.Path, entry.CapacitySize);
        // A refusal is thrown while the entry still holds its handle, so nothing has been released
        // or moved.
        if (fit is not null) throw fit;
        entry.Handle.Dispose();
        if (entry.IsDirectory)
            _shell.SendDirectory(entry.Path);
        else
        {
            // Run after the entry's own handle is closed, so that handle is not counted as a user;
            // directories skip this check.
            FileInUse.ThrowIfInUse(entry.Path);
            _shell.SendFile(entry.Path);
        }
        return DeleteMethod.RecycleBin;
    }
}
