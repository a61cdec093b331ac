using System.Runtime.InteropServices;
using Lanvaria.Core.Common;
using Microsoft.Win32.SafeHandles;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Removes one item the <see cref="CleanExecutor"/> has approved, file by file, or empties a
/// folder's contents. Every entry is opened on its own handle (the link itself, never its target),
/// checked on that handle — type, reparse tag, final path — and removed through that handle by the
/// deleter; every outcome is reported through the callback.
/// </summary>
/// <remarks>
/// <para>A reparse point is never walked into: a link is left as it is, a cloud placeholder stays in
/// place, any other reparse folder is not entered. An entry whose final path is not the one walked
/// (a folder swapped for a junction during the walk) is not touched.</para>
///
/// <para>The item itself was approved by the executor's guard on this very path just before; every
/// entry below it is asked to the <see cref="PathGuard"/> before it is opened.</para>
///
/// <para>With the Recycle Bin, a folder is sent as one tree when nothing in it is a reparse point,
/// protected or in use and the bin can take it; otherwise it goes entry by entry, each entry
/// carrying <see cref="CleanMessages.RecycleFallbackNote"/>.</para>
/// </remarks>
internal sealed class SafeTreeWalker(PathGuard guard, IDeleter deleter, DeleteMethod method,
    Action<CleanEntryResult> report, CancellationToken ct)
{
    private const int FileIdBothDirectoryInfoClass = 10, FileIdBothDirectoryRestartInfoClass = 11,
        ErrorNoMoreFiles = 18, ErrorSharingViolation = 32, ErrorLockViolation = 33;

    /// <summary>Runs just before each open of an entry, the one whose handle is then used.</summary>
    internal Action<string>? BeforeOpen { get; init; }

    /// <summary>Runs immediately before each removal made permanently through the entry's handle.</summary>
    internal Action<string>? BeforeRemove { get; init; }

    /// <summary>The tag the walker decides on, from the path and the tag read on its open handle.</summary>
    internal Func<string, TagInfo, TagInfo> TagReader { get; init; } = Uninstall.Uninstaller.ReadTag;

    /// <summary>True when the walk stopped on the cancellation token before the item was done.</summary>
    public bool Cancelled { get; private set; }

    /// <summary>The note every entry carries while a folder goes entry by entry to the Recycle Bin.</summary>
    private string? _note;

    /// <summary>
    /// Removes <paramref name="path"/> (a normalized, guard-approved path), or only the contents of
    /// the folder when <paramref name="contentsOnly"/>. An item that no longer exists gets no entry.
    /// </summary>
    public void CleanItem(string path, bool isDirectory, bool contentsOnly)
    {
        if (Stopped()) return;
        // ContentsOnly counts only on a folder, as in the executor.
        var emptyOnly = isDirectory && contentsOnly;
        using var h = OpenVerified(path, isDirectory, forDelete: !emptyOnly, 0, out var tag, out _);
        if (h is null) return;
        if (!isDirectory) RemoveFile(path, h, tag, 0);
        else if (emptyOnly) Empty(path, h, whole: true);
        else RemoveDirectory(path, h, whole: true);
    }

    private bool Stopped()
    {
        if (ct.IsCancellationRequested) Cancelled = true;
        return Cancelled;
    }

    /// <summary>
    /// Opens an entry on its own handle and checks it there. <see langword="null"/> when it must not
    /// be touched (the entry reported) or no longer exists (<paramref name="gone"/>, nothing reported).
    /// </summary>
    private SafeFileHandle? OpenVerified(string path, bool isDirectory, bool forDelete, long size,
        out TagInfo tag, out bool gone)
    {
        tag = default; gone = false;
        SafeFileHandle? h = null;
        try
        {
            BeforeOpen?.Invoke(path);
            h = isDirectory ? HandleFs.OpenDirectory(path, forDelete) : HandleFs.OpenForDelete(path);
            tag = TagReader(path, HandleFs.GetTag(h));
            if (Refusal(path, h, tag, isDirectory) is not { } r) return h;
            Fail(path, size, r.Failure, r.Message);
        }
        catch (Exception ex) when (h is null && ex is FileNotFoundException or DirectoryNotFoundException) { gone = true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(path, size, ex, isDirectory); }
        h?.Dispose();
        return null;
    }

    /// <summary>Why an opened entry is left in place, or <see langword="null"/> when it may go.</summary>
    private static (CleanFailure Failure, string Message)? Refusal(string path, SafeFileHandle h, TagInfo tag, bool isDirectory)
    {
        if (tag.IsDirectory != isDirectory) return (CleanFailure.TypeChanged, CleanMessages.TypeChanged);
        if (tag.IsReparsePoint)
        {
            switch (ReparseTags.Classify(tag.ReparseTag))
            {
                case ReparseKind.Link: return (CleanFailure.IsLink, CleanMessages.IsLink);
                case ReparseKind.Cloud: return (CleanFailure.CloudFile, CleanMessages.CloudFile);
                // A WIM-compressed or deduplicated file holds its own data; a folder of that kind is not entered.
                case ReparseKind.DataFile when !isDirectory: break;
                default:
                    return (CleanFailure.UnsupportedReparsePoint,
                        isDirectory ? CleanMessages.ReparseDirectory : CleanMessages.UnsupportedReparse);
            }
        }
        // The handle's own path must be the one walked: a parent replaced by a link would show
        // another path here.
        string? final;
        try { final = HandleFs.FinalPath(h); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { final = null; }
        if (final is null) return (CleanFailure.IoError, CleanMessages.ParentNotVerified);
        return HandleFs.SamePath(final, path) ? null : (CleanFailure.Replaced, CleanMessages.Replaced);
    }

    /// <summary>Removes every entry under the held folder; true when nothing is left in it.</summary>
    private bool Empty(string path, SafeFileHandle dir, bool whole)
    {
        List<DirEntry> entries;
        try { entries = List(dir); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(path, 0, ex, true); return false; }
        var all = true;
        foreach (var e in entries)
        {
            if (Stopped()) return false;
            var child = path + "\\" + e.Name;
            var size = Estimate(e);
            if (guard.IsProtected(child, out var why))
            { Fail(child, size, CleanFailure.Protected, CleanMessages.Protected(why)); all = false; continue; }
            using var h = OpenVerified(child, e.IsDirectory, forDelete: true, size, out var tag, out var gone);
            if (h is null) { all &= gone; continue; }
            all &= e.IsDirectory ? RemoveDirectory(child, h, whole) : RemoveFile(child, h, tag, size);
        }
        return all;
    }

    /// <summary>
    /// Removes a held folder: as one tree to the Recycle Bin when <paramref name="whole"/> allows it
    /// and the tree qualifies, otherwise its contents first, then the empty folder.
    /// </summary>
    private bool RemoveDirectory(string path, SafeFileHandle h, bool whole)
    {
        if (!whole || deleter.Method != DeleteMethod.RecycleBin)
            return Empty(path, h, whole: false) && !Stopped() && Remove(path, h, true, 0, 0, wholeTree: false);

        (long Size, long Capacity)? tree;
        try { tree = Survey(path, h); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { tree = null; }
        if (Stopped()) return false;
        if (tree is { } t && deleter.CanSendWholeTree(path, t.Capacity))
            return Remove(path, h, true, t.Size, t.Capacity, wholeTree: true);

        var outer = _note;
        _note = CleanMessages.RecycleFallbackNote;
        try { return Empty(path, h, whole: false) && !Stopped() && Remove(path, h, true, 0, 0, wholeTree: false); }
        finally { _note = outer; }
    }

    /// <summary>
    /// The size on disk and logical size of a tree that may go to the Recycle Bin in one piece, or
    /// <see langword="null"/> when it holds a reparse point, a protected entry or a file in use.
    /// </summary>
    private (long Size, long Capacity)? Survey(string path, SafeFileHandle dir)
    {
        long size = 0, capacity = 0;
        foreach (var e in List(dir))
        {
            if (ct.IsCancellationRequested) return null;
            var child = path + "\\" + e.Name;
            if ((e.IsReparsePoint && (e.IsDirectory || ReparseTags.Classify(e.ReparseTag) != ReparseKind.DataFile))
                || guard.IsProtected(child, out _))
                return null;
            if (e.IsDirectory)
            {
                using var h = HandleFs.OpenDirectory(child, forDelete: false);
                if (Survey(child, h) is not { } sub) return null;
                size = Saturating.Add(size, sub.Size);
                capacity = Saturating.Add(capacity, sub.Capacity);
            }
            else
            {
                if (FileInUse.IsInUse(child)) return null;
                size = Saturating.Add(size, Estimate(e));
                capacity = Saturating.Add(capacity, Math.Max(e.EndOfFile, e.Allocation));
            }
        }
        return (size, capacity);
    }

    private bool RemoveFile(string path, SafeFileHandle h, TagInfo tag, long estimate)
    {
        long size, capacity;
        try { size = HandleFs.SizeOnDisk(h, tag.Attributes); capacity = HandleFs.LogicalSize(h); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(path, estimate, ex, false); return false; }
        return Remove(path, h, false, size, capacity, wholeTree: false);
    }

    /// <summary>Hands the verified entry to the deleter, then checks that its name is gone.</summary>
    private bool Remove(string path, SafeFileHandle h, bool isDirectory, long size, long capacity, bool wholeTree)
    {
        DeleteMethod used;
        try
        {
            // A folder not sent as a tree is removed through its handle whatever the method.
            if (deleter.Method == DeleteMethod.Permanent || (isDirectory && !wholeTree)) BeforeRemove?.Invoke(path);
            used = deleter.Delete(new VerifiedEntry(path, h, isDirectory, size, wholeTree, capacity));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Fail(path, size, ex, isDirectory); return false; }
        // The deleter consumes the handle; closing it again is harmless and makes the removal final.
        h.Dispose();
        if (!HandleFs.IsGone(path)) { Fail(path, size, CleanFailure.StillPresent, CleanMessages.StillThere); return false; }
        report(new CleanEntryResult(path, size, used, true, false, null!) { Note = _note! });
        return true;
    }

    private void Fail(string path, long size, CleanFailure failure, string message, bool locked = false) =>
        report(new CleanEntryResult(path, size, method, false, locked, message) { Failure = failure, Note = _note! });

    private void Fail(string path, long size, Exception ex, bool isDirectory)
    {
        switch (ex)
        {
            case CleanFailureException f: Fail(path, size, f.Failure, f.Message); break;
            case RecycleBinRefusedException: Fail(path, size, CleanFailure.RecycleBinRefused, CleanMessages.RecycleRefused); break;
            case UnauthorizedAccessException: Fail(path, size, CleanFailure.AccessDenied, CleanMessages.AccessDenied); break;
            case IOException when (ex.HResult & 0xFFFF) is ErrorSharingViolation or ErrorLockViolation:
                Fail(path, size, CleanFailure.Locked, isDirectory ? CleanMessages.DirectoryInUse : CleanMessages.Locked, locked: true);
                break;
            default: Fail(path, size, CleanFailure.IoError, CleanMessages.Inaccessible); break;
        }
    }

    /// <summary>The scan's size-on-disk rule applied to an enumerated entry, for entries not opened.</summary>
    private static long Estimate(DirEntry e)
    {
        var anomaly = FileAttributes.SparseFile | FileAttributes.ReparsePoint |
            FileAttributes.Compressed | FileAttributes.Offline;
        return Math.Max(0, (e.Attributes & anomaly) != 0 ? Math.Min(e.EndOfFile, e.Allocation) : e.Allocation);
    }

    /// <summary>
    /// The entries of the folder held by <paramref name="dir"/>, read on that handle
    /// (FILE_ID_BOTH_DIR_INFO), without "." and "..".
    /// </summary>
    private static unsafe List<DirEntry> List(SafeFileHandle dir)
    {
        const int BufferSize = 64 * 1024;
        var list = new List<DirEntry>();
        var buffer = new byte[BufferSize];
        var infoClass = FileIdBothDirectoryRestartInfoClass;
        fixed (byte* p = buffer)
        {
            while (true)
            {
                if (!NativeMethods.GetFileInformationByHandleEx(dir, infoClass, p, BufferSize))
                {
                    var win32 = Marshal.GetLastPInvokeError();
                    if (win32 == ErrorNoMoreFiles) return list;
                    throw HandleFs.Error(win32);
                }
                infoClass = FileIdBothDirectoryInfoClass;
                for (var e = p; ; )
                {
                    // Offsets of FILE_ID_BOTH_DIR_INFO: EndOfFile 40, AllocationSize 48,
                    // FileAttributes 56, FileNameLength 60, EaSize 64 (the reparse tag of a reparse
                    // point), FileName 104.
                    var attributes = (FileAttributes)(*(uint*)(e + 56));
                    var name = new string((char*)(e + 104), 0, (int)(*(uint*)(e + 60) / 2));
                    if (name is not "." and not "..")
                        list.Add(new DirEntry(name, attributes,
                            (attributes & FileAttributes.ReparsePoint) != 0 ? *(uint*)(e + 64) : 0,
                            *(long*)(e + 40), *(long*)(e + 48)));
                    var next = *(uint*)e;
                    if (next == 0) break;
                    e += next;
                }
            }
        }
    }
}
