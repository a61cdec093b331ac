using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.CSharp.RuntimeBinder;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Windows implementation touching the Startup folders and resolving .lnk targets.
/// </summary>
public sealed class WindowsStartupFiles : IStartupFiles
{
    /// <summary>
    /// Files above 1 MiB (1,048,576 bytes) are fingerprinted by length and last-write time instead
    /// of a full SHA-256 read, which keeps large files cheap.
    /// </summary>
    public const long FingerprintMaxBytes = 1024 * 1024;

    private readonly TimeSpan _shortcutTimeout;

    public WindowsStartupFiles(TimeSpan? shortcutTimeout = null)
    {
        // With no timeout given, each shortcut gets 5 seconds to resolve.
        _shortcutTimeout = shortcutTimeout ?? TimeSpan.FromSeconds(5);
    }

    // --- folders via the OS so a redirected or localized folder is found ---

    public string? UserStartupFolder => Folder(Environment.SpecialFolder.Startup);
    public string? CommonStartupFolder => Folder(Environment.SpecialFolder.CommonStartup);

    private static string? Folder(Environment.SpecialFolder f)
    {
        // DoNotVerify returns the path even when the folder does not exist yet. An empty or blank
        // result becomes null, so callers never list "".
        var path = Environment.GetFolderPath(f, Environment.SpecialFolderOption.DoNotVerify);
        return string.IsNullOrWhiteSpace(path) ? null : path;
    }

    // --- filesystem facts ---

    public IReadOnlyList<string> ListFiles(string folder)
    {
        // A missing folder is the normal case for the Common folder, nothing to say.
        if (!Directory.Exists(folder))
        {
            return Array.Empty<string>();
        }

        // Only top-level files are listed. Inaccessible entries are skipped instead of throwing
        // partway through the enumeration.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Directory,
        };

        return Directory.EnumerateFiles(folder, "*", options)
            .Select(Path.GetFileName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .ToList();
    }

    /// <summary>
    /// UNC and network-drive paths report absent without being touched, so an offline share cannot
    /// stall this check.
    /// </summary>
    public bool FileExists(string path) => !StartupPaths.IsUnc(path) && !IsNetworkDrive(path) && File.Exists(path);

    public string? Fingerprint(string path)
    {
        if (StartupPaths.IsUnc(path) || IsNetworkDrive(path))
        {
            return null;
        }

        try
        {
            // Sharing ReadWrite and Delete lets the file be opened even while another process is
            // writing to it or deleting it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

            if (stream.Length > FingerprintMaxBytes)
            {
                // A file crossing the threshold changes fingerprint form. A 1,048,577-byte file
                // gives its length and write ticks, while a 1,048,576-byte file is still hashed.
                return $"{stream.Length}\n{File.GetLastWriteTimeUtc(path).Ticks}";
            }

            return $"{stream.Length}\n{Convert.ToHexString(SHA256.HashData(stream))}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Locked, gone, or unreadable: undecidable, so we do not disturb it.
            return null;
        }
    }

    /// <summary>
    /// Refuse network-mapped drives (XF-5). An offline drive would hang the local stat and freeze the
    /// scan, and no automatic interaction should touch it regardless.
    /// </summary>
    public bool IsNetworkDrive(string path)
    {
        // Only drive-letter paths such as "C:\x" are checked. Any other form is treated as not
        // being a network drive.
        if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':' || !char.IsAsciiLetter(path[0]))
        {
            return false;
        }

        try
        {
            return new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Network;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public string? Publisher(string path)
    {
        if (StartupPaths.IsUnc(path) || IsNetworkDrive(path))
        {
            return null;
        }

        try
        {
            var company = FileVersionInfo.GetVersionInfo(path).CompanyName?.Trim();
            return string.IsNullOrEmpty(company) ? null : company;
        }
        catch (Exception ex) when (ex is FileNotFoundException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            // MSIX / App-V and some shell redirections leave the file out of the directory enumeration,
            // so GetVersionInfo raises even on an existing path. The publisher is only display text:
            // treat it as unknown rather than failing the scan.
            return null;
        }
    }

    // --- .lnk resolution, bounded so a slow shortcut cannot freeze the scan ---

    public (string Target, string Arguments)? ResolveShortcut(string lnkPath)
    {
        if (StartupPaths.IsUnc(lnkPath) || IsNetworkDrive(lnkPath))
        {
            return null;
        }

        (string, string)? result = null;

        // WScript.Shell runs on its own thread so the caller can stop waiting on it. As a
        // background thread, an abandoned resolve does not keep the process alive.
        var thread = new Thread(() =>
        {
            try
            {
                result = ResolveBlocking(lnkPath);
            }
            catch (Exception)
            {
                // Every exception is caught here, including those ResolveBlocking does not filter,
                // because an unhandled exception on this thread would end the process.
                result = null;
            }
        })
        { IsBackground = true, Name = "Lanvaria.ShortcutResolve" };

        // The apartment state must be set before Start. It cannot be changed once the thread runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // Bound the wait. A shortcut whose target is on an unreachable network share would otherwise
        // stall here indefinitely. On timeout the scan reports it unresolved and recovers.
        return thread.Join(_shortcutTimeout) ? result : null;
    }

    private static (string Target, string Arguments)? ResolveBlocking(string lnkPath)
    {
        // This is null when the ProgID is not registered on the machine, and that case reads as
        // unresolved.
        var shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType is null)
        {
            return null;
        }

        object? shell = null;
        object? link = null;

        try
        {
            shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return null;
            }

            dynamic wshShell = shell;
            link = wshShell.CreateShortcut(lnkPath);

            dynamic shortcut = link!;
            string target = shortcut.TargetPath ?? "";
            string arguments = shortcut.Arguments ?? "";

            // A shortcut with a blank target counts as unresolved, not as an empty target.
            return string.IsNullOrWhiteSpace(target) ? null : (target, arguments);
        }
        catch (Exception ex) when (
            ex is COMException or InvalidCastException or ArgumentException
            or RuntimeBinderException or UnauthorizedAccessException)
        {
            return null;
        }
        finally
        {
            // The link is released before the shell that created it, on every path, including
            // failures.
            Release(link);
            Release(shell);
        }
    }

    internal static void Release(object? com)
    {
        try
        {
            if (com is not null && Marshal.IsComObject(com))
            {
                // FinalReleaseComObject drops all references at once, so the wrapper must not be
                // used afterwards.
                Marshal.FinalReleaseComObject(com);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidComObjectException)
        {
            // Already released or not a COM object: nothing to do.
        }
    }
}
