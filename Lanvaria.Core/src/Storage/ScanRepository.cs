/*
 * Stores scan results in the scans and scan_dirs tables and reads back per-root summaries. Save
 * writes the scan row, flattens the directory tree down to MaxDirDepth levels below the root into
 * scan_dirs, then prunes older scans of the same root, all within one transaction. Roots are
 * matched ignoring case and trailing backslashes, both when pruning and when reading. Latest backs
 * GetLatest and CompareWithPrevious, ordering by start time then id, and GetDirSizes returns the
 * stored on-disk size of each directory path of one scan.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Lanvaria.Core.Scan;

namespace Lanvaria.Core.Storage;

public sealed class ScanRepository
{
    private readonly LanvariaDb _db;
    /// <summary>
    /// The root is depth 0, so directories at depths 0 to 3 are stored and anything deeper is
    /// skipped.
    /// </summary>
    private const int MaxDirDepth = 3;
    public const int KeptScansPerRoot = 10;

    public ScanRepository(LanvariaDb db) => _db = db;

    /// <summary>
    /// A time not marked Utc is treated as local and converted; the fixed-width "O" format makes
    /// started_utc sort chronologically as text.
    /// </summary>
    private static string ToIso(DateTime d)
        => (d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind turns the trailing Z back into DateTimeKind.Utc.
    /// </summary>
    private static DateTime FromIso(string s)
        => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>Persiste un scan complet (arbre aplati à MaxDirDepth) puis ne conserve que les 10 plus récents de cette racine.</summary>
    public long Save(ScanResult r)
    {
        using var conn = _db.Open();
        using var tx = conn.BeginTransaction();

        long id;
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            // last_insert_rowid() in the same command returns the id of the scans row just
            // inserted.
            ins.CommandText = """
                INSERT INTO scans(root, started_utc, duration_ms, total_logical, total_on_disk, total_bytes, free_bytes, file_count)
                VALUES ($root, $started, $dur, $logical, $ondisk, $total, $free, $files);
                SELECT last_insert_rowid();
                """;
            ins.Parameters.AddWithValue("$root", r.Root);
            ins.Parameters.AddWithValue("$started", ToIso(r.StartedUtc));
            // Duration is truncated to whole milliseconds.
            ins.Parameters.AddWithValue("$dur", (long)r.Duration.TotalMilliseconds);
            ins.Parameters.AddWithValue("$logical", r.Tree.LogicalSize);
            ins.Parameters.AddWithValue("$ondisk", r.Tree.SizeOnDisk);
            ins.Parameters.AddWithValue("$total", r.TotalBytes);
            ins.Parameters.AddWithValue("$free", r.FreeBytes);
            ins.Parameters.AddWithValue("$files", r.Tree.FileCount);
            id = Convert.ToInt64(ins.ExecuteScalar());
        }

        using (var child = conn.CreateCommand())
        {
            child.Transaction = tx;
            child.CommandText = """
                INSERT INTO scan_dirs(scan_id, path, logical, on_disk, file_count)
                VALUES ($scan, $path, $logical, $ondisk, $files)
                """;
            var scanP = child.Parameters.Add("$scan", SqliteType.Integer);
            var path = child.Parameters.Add("$path", SqliteType.Text);
            var logical = child.Parameters.Add("$logical", SqliteType.Integer);
            var ondisk = child.Parameters.Add("$ondisk", SqliteType.Integer);
            var files = child.Parameters.Add("$files", SqliteType.Integer);
            // Prepared once and rebound for each directory; the scan id stays the same for every
            // row.
            child.Prepare();
            scanP.Value = id;

            // Depth-first walk with an explicit stack; a repeated FullPath would break the
            // (scan_id, path) primary key and throw, and the uncommitted transaction would then be
            // discarded.
            var stack = new Stack<(DirNode Node, int Depth)>();
            stack.Push((r.Tree, 0));
            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();
                path.Value = node.FullPath;
                logical.Value = node.LogicalSize;
                ondisk.Value = node.SizeOnDisk;
                files.Value = node.FileCount;
                child.ExecuteNonQuery();
                // A node at depth 3 is still written, but its children are never queued.
                if (depth >= MaxDirDepth) continue;
                foreach (var c in node.Children) stack.Push((c, depth + 1));
            }
        }

        // Pruning runs before the commit, so the new scan counts among the kept ten.
        Prune(conn, tx, r.Root);
        tx.Commit();
        return id;
    }

    private static void Prune(SqliteConnection conn, SqliteTransaction tx, string root)
    {
        var toDelete = new List<long>();
        using (var list = conn.CreateCommand())
        {
            list.Transaction = tx;
            // OFFSET skips the ten newest and LIMIT -1 means no limit in SQLite, so every older id
            // is returned; with 12 scans for a root, the two oldest come back.
            list.CommandText = """
                SELECT id FROM scans
                WHERE rtrim(root, '\') = $root COLLATE NOCASE
                ORDER BY started_utc DESC, id DESC
                LIMIT -1 OFFSET $keep
                """;
            // Trailing backslashes are trimmed on both sides, so "C:\" and "C:" select the same
            // rows.
            list.Parameters.AddWithValue("$root", root.TrimEnd('\\'));
            list.Parameters.AddWithValue("$keep", KeptScansPerRoot);
            using var rd = list.ExecuteReader();
            while (rd.Read()) toDelete.Add(rd.GetInt64(0));
        }

        if (toDelete.Count == 0) return;

        // Each old scan first loses its scan_dirs rows, then its scans row; both statements are
        // built once and rebound for every id.
        using var d1 = conn.CreateCommand();
        d1.Transaction = tx;
        d1.CommandText = "DELETE FROM scan_dirs WHERE scan_id = $id";
        var p1 = d1.Parameters.Add("$id", SqliteType.Integer);

        using var d2 = conn.CreateCommand();
        d2.Transaction = tx;
        d2.CommandText = "DELETE FROM scans WHERE id = $id";
        var p2 = d2.Parameters.Add("$id", SqliteType.Integer);

        foreach (var id in toDelete)
        {
            p1.Value = id; d1.ExecuteNonQuery();
            p2.Value = id; d2.ExecuteNonQuery();
        }
    }

    /// <summary>Dernier scan pour ce disque, ou <c>null</c> s'il n'y en a aucun.</summary>
    public ScanSummary? GetLatest(string root) => Latest(root, 1).FirstOrDefault();

    /// <summary>Delta de l'espace utilisé entre le dernier scan et le précédent pour ce disque ; <c>null</c> s'il n'y a pas 2 scans.</summary>
    public ScanDelta? CompareWithPrevious(string root)
    {
        var two = Latest(root, 2);
        // two[0] is the newest scan; example: 400 GB used now against 380 GB before gives +20 GB,
        // stamped with the earlier scan's start time.
        return two.Count < 2 ? null : new ScanDelta(two[0].UsedBytes - two[1].UsedBytes, two[1].StartedUtc);
    }

    public IReadOnlyDictionary<string, long> GetDirSizes(long scanId)
    {
        // Keys compare ignoring case, so paths differing only in case collapse into one entry, and
        // the last one read wins.
        var dict = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT path, on_disk FROM scan_dirs WHERE scan_id = $id";
        cmd.Parameters.AddWithValue("$id", scanId);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) dict[rd.GetString(0)] = rd.GetInt64(1);
        return dict;
    }

    private List<ScanSummary> Latest(string root, int limit)
    {
        var list = new List<ScanSummary>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Used space is computed in SQL as total_bytes minus free_bytes.
        cmd.CommandText = """
            SELECT id, root, started_utc, total_bytes - free_bytes, free_bytes, file_count
            FROM scans
            WHERE rtrim(root, '\') = $root COLLATE NOCASE
            ORDER BY started_utc DESC, id DESC
            LIMIT $limit
            """;
        cmd.Parameters.AddWithValue("$root", root.TrimEnd('\\'));
        // Ties on started_utc are broken by the higher id, so the most recently inserted scan
        // comes first.
        cmd.Parameters.AddWithValue("$limit", limit);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            list.Add(new ScanSummary(
                rd.GetInt64(0), rd.GetString(1), FromIso(rd.GetString(2)),
                rd.GetInt64(3), rd.GetInt64(4), rd.GetInt64(5)));
        }
        return list;
    }
}
