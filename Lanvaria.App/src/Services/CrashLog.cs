namespace Lanvaria.App.Services;

using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// A trace of a failed flow that survives the window, so bug reports are written against evidence.
/// </summary>
public sealed class CrashLog
{
    /// <summary>Cap, not archive: above this the older half goes.</summary>
    public const long DefaultMaxBytes = 1_048_576;

    /// <summary>Every entry's first line begins here: what <see cref="RecentHalf"/> keys on.</summary>
    public const string EntryMarker = "=== ";

    private static readonly UTF8Encoding Utf8 = new(false);

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvaria", "erreurs.log");

    private readonly string _path;
    private readonly long _maxBytes;
    private readonly Func<DateTime> _now;
    private readonly object _gate = new();

    public CrashLog(string path, long maxBytes = DefaultMaxBytes, Func<DateTime>? now = null)
    {
        // A null path becomes empty, which makes GetFullPath throw inside the try, so Write
        // returns false.
        _path = path ?? "";
        // At least 1024, so the half used for entry size and rotation is never below 512.
        _maxBytes = Math.Max(1024, maxBytes);
        _now = now ?? (() => DateTime.Now);
    }

    /// <summary>
    /// Never throws: the log is called from fault handlers, where a second failure swallows the
    /// first. A disk that refuses the write, or a second process holding the file, costs the entry.
    /// </summary>
    public bool Write(string source, Exception exception)
    {
        try
        {
            if (exception is null) return false;

            var entry = Utf8.GetBytes(Format(source, exception, _now()));
            var half = _maxBytes / 2;
            // The entry is capped at half the maximum so that, after a rotation, the kept tail
            // plus the entry fit. Example: with 1 048 576 bytes the half is 524 288, so a 2
            // 000-byte entry keeps at most 522 288 bytes of older entries.
            if (entry.Length > half) entry = Truncate(entry, (int)half);

            lock (_gate)
            {
                var full = Path.GetFullPath(_path);
                var dir = Path.GetDirectoryName(full);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Opened read-write rather than in append mode, because rotation must read the
                // tail and truncate. Other processes may read the file but not write to it.
                using var fs = new FileStream(full, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);

                // A rotation keeps whole recent entries, never a half entry at the top of the file.
                if (fs.Length + entry.Length > _maxBytes)
                {
                    var keep = RecentHalf(fs, half - entry.Length);
                    // Truncating also moves the position back to 0, so the kept tail and then the
                    // entry are written from the start of the file.
                    fs.SetLength(0);
                    fs.Write(keep, 0, keep.Length);
                }
                else
                {
                    // OpenOrCreate starts at offset 0, so append by seeking to the end.
                    fs.Seek(0, SeekOrigin.End);
                }

                fs.Write(entry, 0, entry.Length);
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string Format(string source, Exception exception, DateTime now)
    {
        var sb = new StringBuilder();
        sb.Append(EntryMarker).Append(now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture))
            .Append(" · ").Append(source).Append("\r\n");

        // Follows InnerException only, five levels at most.
        const int maxDepth = 5;
        var depth = 0;
        for (var e = exception; e is not null && depth < maxDepth; e = e.InnerException, depth++)
        {
            if (depth > 0) sb.Append("--- Exception interne ---\r\n");
            sb.Append("Type : ").Append(e.GetType().FullName).Append("\r\n");
            sb.Append("Message : ").Append(e.Message).Append("\r\n");
            if (!string.IsNullOrEmpty(e.StackTrace))
                sb.Append("Pile :\r\n").Append(e.StackTrace).Append("\r\n");
        }

        return sb.Append("\r\n").ToString();
    }

    /// <summary>At most <paramref name="max"/> bytes, cut on a character boundary with a marker.</summary>
    private static byte[] Truncate(byte[] entry, int max)
    {
        var marker = Utf8.GetBytes("…\r\n\r\n");
        // The marker is 7 bytes in UTF-8. The caller passes an entry longer than max, so indexing
        // at budget stays inside the array.
        var budget = Math.Max(0, max - marker.Length);
        while (budget > 0 && entry[budget] >= 0x80) budget--; // non-ASCII byte: back over the character

        var cut = new byte[budget + marker.Length];
        Array.Copy(entry, cut, budget);
        Array.Copy(marker, 0, cut, budget, marker.Length);
        return cut;
    }

    /// <summary>
    /// The most recent entries that fit in <paramref name="budget"/> bytes, back to an entry
    /// boundary: never a half entry at the top of the file. Empty when even the newest entry is
    /// too large, which only a deliberately tiny maximum size produces.
    /// </summary>
    private static byte[] RecentHalf(FileStream fs, long budget)
    {
        if (budget <= 0 || fs.Length == 0) return Array.Empty<byte>();

        var length = (int)Math.Min(budget, fs.Length);
        var joinedNow = new byte[length];
        fs.Seek(-length, SeekOrigin.End);
        var filled = 0;
        while (filled < length)
        {
            var n = fs.Read(joinedNow, filled, length - filled);
            // A short read stops early, and only the bytes actually read are decoded.
            if (n <= 0) break;
            filled += n;
        }

        var text = Utf8.GetString(joinedNow, 0, filled);
        var start = text.StartsWith(EntryMarker, StringComparison.Ordinal)
            ? 0
            : text.IndexOf("\n" + EntryMarker, StringComparison.Ordinal);
        if (start < 0) return Array.Empty<byte>(); // the tail held lines but no entry head
        // Skips the newline, so the kept text begins exactly on the entry marker.
        if (start > 0) start++;

        return Utf8.GetBytes(text[start..]);
    }
}
