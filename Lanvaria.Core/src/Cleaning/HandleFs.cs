/*
 * Provides file operations that all work on one open handle, so that the checks and the deletion
 * act on the same object. Open calls CreateFile with a \\?\ prefix. GetTag, SizeOnDisk,
 * LogicalSize and FinalPath then query that handle. MarkForDelete sets deletion on the same
 * handle, so the usual order is open, check with GetTag, mark, then dispose. Every Win32 failure
 * goes through Error, which turns it into a typed .NET exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Holds the attribute flags and reparse tag that GetTag reads from FILE_ATTRIBUTE_TAG_INFO.
/// </summary>
public readonly record struct TagInfo(
    FileAttributes Attributes, uint ReparseTag)
{
    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
}

internal readonly record struct DirEntry(
    string Name, FileAttributes Attributes, uint ReparseTag,
    long EndOfFile, long Allocation)
{
    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
    public bool IsReparsePoint => (Attributes & FileAttributes.ReparsePoint) != 0;
}

/// <summary>
/// Assertions et opérations fichier ancrées sur un handle (F5.5 c.6). Rien ne
/// repose sur un query-then-operate par chemin : la suppression porte sur le
/// handle déjà vérifié.
/// </summary>
internal static class HandleFs
{
    // Accès et CreateFile.
    private const uint FileListDirectory = 0x0001, FileReadAttributes = 0x0080,
        FileWriteAttributes = 0x0100, Delete = 0x00010000, Synchronize = 0x00100000,
        GenericRead = 0x80000000, GenericWrite = 0x40000000;
    /// <summary>
    /// The share modes are also passed as literals: 3 means read and write sharing, and 7 adds
    /// delete sharing.
    /// </summary>
    private const uint ShareRead = 1, ShareWrite = 2, ShareDelete = 4,
        OpenExisting = 3, CreateNew = 1, BackupSemantics = 0x02000000,
        OpenReparsePoint = 0x00200000;

    /// <summary>
    /// These are FILE_INFO_BY_HANDLE_CLASS values, passed to GetFileInformationByHandleEx and
    /// SetFileInformationByHandle.
    /// </summary>
    private const int FileBasicInfoClass = 0,
        FileStandardInfoClass = 1, FileDispositionInfoClass = 4,
        FileAttributeTagInfoClass = 9, FileIdBothDirectoryInfoClass = 10,
        FileIdBothDirectoryRestartInfoClass = 11, FileDispositionInfoExClass = 21;
    private const uint DispositionDelete = 1, DispositionPosix = 0x2, DispositionIgnoreReadOnly = 0x10;
    private const int ErrorNoMoreFiles = 18;

    /// <summary>
    /// Adds the \\?\ prefix once and leaves an already-prefixed path unchanged; for example, C:\a
    /// becomes \\?\C:\a.
    /// </summary>
    internal static string Device(string path) =>
        path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path : @"\\?\" + path;

    /// <summary>
    /// Opening for delete also asks for FileWriteAttributes, which ClearReadOnly needs in the
    /// MarkForDelete fallback. Share mode 3 leaves out delete sharing, so other handles cannot
    /// delete or rename the directory while this handle is open.
    /// </summary>
    public static SafeFileHandle OpenDirectory(string path, bool forDelete) =>
        Open(path, Synchronize | FileListDirectory | FileReadAttributes |
            (forDelete ? Delete | FileWriteAttributes : 0), 3, OpenExisting);

    /// <summary>
    /// Share mode 7 allows every kind of sharing, so the open fails only on a real conflict, and
    /// FileInUse treats that failure as "in use".
    /// </summary>
    public static SafeFileHandle OpenForDelete(string path) =>
        Open(path, Delete | FileReadAttributes | FileWriteAttributes | Synchronize, 7, OpenExisting);

    public static SafeFileHandle OpenRead(string path) =>
        Open(path, GenericRead | Synchronize | FileReadAttributes, ShareRead, OpenExisting);

    public static SafeFileHandle CreateNewFile(string path) =>
        Open(path, Synchronize | GenericWrite | FileWriteAttributes, ShareRead, CreateNew);

    /// <summary>
    /// BackupSemantics is needed to open directories, and OpenReparsePoint opens the link itself
    /// instead of its target. The error code is read before Dispose so that closing the handle
    /// cannot change it.
    /// </summary>
    private static SafeFileHandle Open(string path, uint access, uint share, uint disposition)
    {
        var h = NativeMethods.CreateFile(Device(path), access, share, IntPtr.Zero,
            disposition, BackupSemantics | OpenReparsePoint, IntPtr.Zero);
        if (!h.IsInvalid) return h;
        var win32 = Marshal.GetLastPInvokeError();
        h.Dispose();
        throw Error(win32);
    }

    public static unsafe TagInfo GetTag(SafeFileHandle h)
    {
        // The two uints follow FILE_ATTRIBUTE_TAG_INFO: the attributes first, then the reparse
        // tag.
        uint* ti = stackalloc uint[2];
        if (!NativeMethods.GetFileInformationByHandleEx(h,
                FileAttributeTagInfoClass, ti, sizeof(uint) * 2))
            throw Error(Marshal.GetLastPInvokeError());
        return new TagInfo((FileAttributes)ti[0], ti[1]);
    }

    /// <summary>
    /// Taille occupée sur disque (F5.3). Pour un fichier sparse, compressé,
    /// hors ligne ou reparse point, le plus petit des deux champs est retenu.
    /// </summary>
    public static unsafe long SizeOnDisk(SafeFileHandle h, FileAttributes attrs)
    {
        long* si = stackalloc long[3];
        if (!NativeMethods.GetFileInformationByHandleEx(h, FileStandardInfoClass, si, sizeof(long) * 3))
            throw Error(Marshal.GetLastPInvokeError());
        long allocation = si[0], endOfFile = si[1]; // FILE_STANDARD_INFO: AllocationSize, then EndOfFile
        var anomaly = FileAttributes.SparseFile | FileAttributes.ReparsePoint |
            FileAttributes.Compressed | FileAttributes.Offline;
        // For a sparse file with EndOfFile 1000 and AllocationSize 4096, the result is 1000; for
        // an ordinary file it is 4096, the allocation. The outer Max turns a negative value into
        // 0.
        return Math.Max(0, (attrs & anomaly) != 0 ? Math.Min(endOfFile, allocation) : allocation);
    }

    /// <summary>Taille logique, plancher indépendant de l'allocation (F5.3 c.12:ix).</summary>
    public static unsafe long LogicalSize(SafeFileHandle h)
    {
        long* si = stackalloc long[3];
        if (!NativeMethods.GetFileInformationByHandleEx(h, FileStandardInfoClass, si, sizeof(long) * 3))
            throw Error(Marshal.GetLastPInvokeError());
        // Returns the larger of the two fields; for example, a 10-byte file with 4096 bytes
        // allocated gives 4096.
        return Math.Max(0, Math.Max(si[0], si[1])); // jamais négatif
    }

    /// <summary>
    /// Chemin Win32 du handle avec lettre de lecteur, ou null s'il n'en a pas
    /// (UNC, volume sans lettre). Le tampon est agrandi jusqu'à contenir le
    /// chemin complet.
    /// </summary>
    public static unsafe string? FinalPath(SafeFileHandle h)
    {
        uint cap = 512;
        while (true)
        {
            var buf = new char[cap];
            uint n;
            fixed (char* p = buf) n = NativeMethods.GetFinalPathNameByHandle(h, p, cap, 0);
            if (n == 0) throw Error(Marshal.GetLastPInvokeError());
            // When n is smaller than cap, n is the length of the path without the terminating
            // null. Otherwise n is the buffer size the call needs, and the loop tries again with a
            // larger buffer.
            if (n < cap)
            {
                var s = new string(buf, 0, (int)n);
                if (!s.StartsWith(@"\\?\", StringComparison.Ordinal)) return null;
                // \\?\C:\x gives C:\x, while \\?\UNC\srv\share gives null because its fifth
                // character is not followed by a colon.
                return s.Length >= 6 && char.IsAsciiLetter(s[4]) && s[5] == ':' ? s[4..] : null;
            }
            cap = n + 1;
        }
    }

    public static bool SamePath(string a, string b)
    {
        // Paths of three characters or fewer, such as the drive root C:\, keep their backslash,
        // while C:\a\ becomes C:\a. A null argument makes the result false.
        static string Trim(string p) => p.Length <= 3 ? p : p.TrimEnd('\\');
        return a != null && b != null &&
               string.Equals(Trim(a), Trim(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Suppression POSIX sur le handle vérifié : aucune re-résolution du
    /// chemin, et un fichier en lecture seule passe via
    /// IGNORE_READONLY_ATTRIBUTE. Le repli retire d'abord l'attribut lecture
    /// seule, puis pose la disposition classique.
    /// </summary>
    public static unsafe void MarkForDelete(SafeFileHandle h)
    {
        // With POSIX semantics the name is removed when this handle closes, even if other handles
        // are still open. The ignore-read-only flag lets the call delete read-only files as well.
        uint info = DispositionDelete | DispositionPosix | DispositionIgnoreReadOnly;
        if (NativeMethods.SetFileInformationByHandle(h, FileDispositionInfoExClass,
                &info, sizeof(uint))) return;

        const int ErrorInvalidFunction = 1, ErrorNotSupported = 50, ErrorInvalidParameter = 87;
        int win32 = Marshal.GetLastPInvokeError();
        // Système de fichiers ou OS sans prise en charge de la disposition étendue.
        if (win32 is ErrorInvalidFunction or ErrorNotSupported or ErrorInvalidParameter)
        {
            ClearReadOnly(h);
            // FILE_DISPOSITION_INFO is a single BOOLEAN byte, and 1 asks for deletion.
            byte del = 1;
            bool deleted = NativeMethods.SetFileInformationByHandle(
                h, FileDispositionInfoClass, &del, 1);
            if (!deleted)
                throw Error(Marshal.GetLastPInvokeError());
            return;
        }
        throw Error(win32);
    }

    private static unsafe void ClearReadOnly(SafeFileHandle h)
    {
        // Basic{times,Attributes} + reserved fit sizeof(FILE_BASIC_INFO) :
        // 8*4 (zéros) + 4 + 4 = 40, offset 32 (LayoutKind.Sequential, default).
        long* bi = stackalloc long[5];
        // If the attributes cannot be read, the method returns without error, and the following
        // disposition call reports any real failure.
        if (!NativeMethods.GetFileInformationByHandleEx(h, FileBasicInfoClass, bi, 40)) return;
        uint attrs = *(uint*)(bi + 4);
        if ((attrs & 0x1) == 0) return;
        attrs &= ~0x1u;
        // Timestamps set to zero are left unchanged. Attributes of 0 would also mean "no change",
        // so when only read-only was set the code writes 0x80, the FILE_ATTRIBUTE_NORMAL value.
        bi[0] = bi[1] = bi[2] = bi[3] = 0;
        *(int*)(bi + 4) = (int)(attrs == 0 ? FileReadAttributes : attrs);
        NativeMethods.SetFileInformationByHandle(h, FileBasicInfoClass, bi, 40);
    }

    public static bool IsGone(string path)
    {
        // Only a not-found error counts as gone; any other error, such as access denied, counts as
        // still present.
        try { File.GetAttributes(Device(path)); return false; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return true; }
        catch (Exception) { return false; }
    }

    public static Exception Error(int win32)
    {
        const int ErrorFileNotFound = 2, ErrorPathNotFound = 3, ErrorAccessDenied = 5,
            ErrorFilenameExceedsRange = 0xCE,
            HResultWin32 = unchecked((int)0x80070000);
        var msg = new Win32Exception(win32).Message;
        // Any other code keeps its Win32 value in an HRESULT; for example, a sharing violation
        // (32) gives 0x80070020.
        return win32 switch
        {
            ErrorFileNotFound => new FileNotFoundException(msg),
            ErrorPathNotFound => new DirectoryNotFoundException(msg),
            ErrorAccessDenied => new UnauthorizedAccessException(msg),
            ErrorFilenameExceedsRange => new PathTooLongException(msg),
            _ => new IOException(msg, HResultWin32 | (win32 & 0xFFFF)),
        };
    }
}

/// <summary>Échec de nettoyage portant sa cause typée (F5.1 c.5).</summary>
public sealed class CleanFailureException : IOException
{
    /// <summary>
    /// Failure keeps the typed cause, and inner is optional.
    /// </summary>
    public CleanFailureException(CleanFailure failure, string message, Exception? inner = null)
        : base(message, inner) => Failure = failure;
    public CleanFailure Failure { get; }
}
