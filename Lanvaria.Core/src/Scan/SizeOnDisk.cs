using System.IO;
using System.Runtime.InteropServices;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Scan;

/// <summary>
/// Resolves the space a file actually occupies, which for sparse / compressed /
/// offline (OneDrive) files differs from its logical length. A hydrated
/// compressed file otherwise reports its full decompressed size, so totals overshoot.
/// </summary>
public static class SizeOnDisk
{
    /// <summary>Attributes that invalidate <c>Length</c> as a size-on-disk figure.</summary>
    private const FileAttributes NeedsNativeCall =
        FileAttributes.SparseFile | FileAttributes.Compressed | FileAttributes.Offline;

    /// <summary>
    /// Paths longer than this get the <c>\\?\</c> long-path prefix before the native call.
    /// MAX_PATH is 260 including the terminator; 248 leaves room for an 8.3 remainder.
    /// </summary>
    private const int LongPathThreshold = 248;

    /// <summary>
    /// Returns bytes-on-disk for <paramref name="path"/>. Falls back to
    /// <paramref name="logicalSize"/> when the native call fails or the
    /// attributes don't require a native call.
    /// </summary>
    public static long Get(string path, long logicalSize, FileAttributes attrs)
    {
        // Files without these attributes skip the native call, and their Length is used as-is.
        if ((attrs & NeedsNativeCall) == 0)
            return logicalSize;

        var lp = path;
        // UNC paths need the "\\?\UNC\" form, so "\\server\share\f" becomes
        // "\\?\UNC\server\share\f". Paths that already have the prefix are left untouched.
        if (path.Length > LongPathThreshold && !path.StartsWith(@"\\?\", StringComparison.Ordinal))
            lp = path.StartsWith(@"\\", StringComparison.Ordinal)
                ? @"\\?\UNC\" + path[2..]
                : @"\\?\" + path;

        var low = NativeMethods.GetCompressedFileSize(lp, out var high);
        // 0xFFFFFFFF is also a valid low dword of a real size, so it only counts as failure when
        // the last error is nonzero.
        if (low == uint.MaxValue &&
            Marshal.GetLastPInvokeError() != 0)
        {
            return logicalSize;
        }

        // Example: high 1, low 0 gives 4,294,967,296 bytes.
        return ((long)high << 32) | low;
    }
}
