using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.Core.Storage;

/// <summary>
/// Journal des opérations et du log de suppression dans la base SQLite de l'application —
/// alimenté pendant le nettoyage (<see cref="Log"/>), relu pour la vue Journal
/// (<see cref="Query"/>, <see cref="Operations"/>).
/// </summary>
public sealed class JournalRepository
{
    private readonly LanvariaDb _db;

    /// <summary>
    /// Nombre d'inserts groupés dans une transaction pour <see cref="LogBatch"/> —
    /// compromis entre commit et mémoire.
    /// </summary>
    public const int ChunkSize = 500;

    public JournalRepository(LanvariaDb db) => _db = db;

    // ---------- helpers

    private static string ToIso(DateTime d) =>
        (d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime())
        .ToString("O", CultureInfo.InvariantCulture);

    // RoundtripKind : un horodatage stocké repart en DateTimeKind.Utc, jamais en Local.
    private static DateTime FromIso(string s) =>
        DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>
    /// Every value other than Permanent is stored as "RecycleBin".
    /// </summary>
    private static string MethodText(DeleteMethod m) => m switch
    {
        DeleteMethod.Permanent => nameof(DeleteMethod.Permanent),
        _ => nameof(DeleteMethod.RecycleBin),
    };

    // ---------- écriture

    /// <summary>Ouvre une opération (une session de nettoyage) ; retourne son <c>Id</c>.</summary>
    public long BeginOperation(string kind, string title, long estimatedBytes, DateTime startedUtc)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO operations(started_utc, kind, title, estimated_bytes) VALUES ($started, $kind, $title, $est);
            SELECT last_insert_rowid();
            """;
        cmd.Parameters.AddWithValue("$started", ToIso(startedUtc));
        cmd.Parameters.AddWithValue("$kind", kind);
        cmd.Parameters.AddWithValue("$title", title);
        cmd.Parameters.AddWithValue("$est", estimatedBytes);
        // ExecuteScalar returns the result of the trailing SELECT. last_insert_rowid is read on
        // the same connection, so it gives this insert's id.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Insère une ligne de log (utilise la méthode préparée pour les imports en masse).</summary>
    public void Log(long opId, CleanEntryResult e, DateTime utc)
        => LogBatch(opId, new[] { (e, utc) });

    /// <summary>
    /// Insère un lot de lignes de log par paquets de <see cref="ChunkSize"/> par transaction,
    /// libérées au fur et à mesure — évite de garder un verrou d'écriture tenu pendant tout
    /// un gros nettoyage.
    /// </summary>
    public void LogBatch(long opId, IReadOnlyList<(CleanEntryResult Entry, DateTime Utc)> entries)
    {
        // An empty batch returns before any connection is opened.
        if (entries.Count == 0) return;
        using var conn = _db.Open();
        for (int start = 0; start < entries.Count; start += ChunkSize)
        {
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
                INSERT INTO deletion_log(operation_id, utc, path, size_bytes, method, success, locked, error)
                VALUES ($op, $utc, $path, $size, $method, $success, $locked, $error)
                """;
            var pOp = cmd.Parameters.Add("$op", SqliteType.Integer);
            var pUtc = cmd.Parameters.Add("$utc", SqliteType.Text);
            var pPath = cmd.Parameters.Add("$path", SqliteType.Text);
            var pSize = cmd.Parameters.Add("$size", SqliteType.Integer);
            var pMethod = cmd.Parameters.Add("$method", SqliteType.Text);
            var pSuccess = cmd.Parameters.Add("$success", SqliteType.Integer);
            var pLocked = cmd.Parameters.Add("$locked", SqliteType.Integer);
            var pError = cmd.Parameters.Add("$error", SqliteType.Text);
            // The statement is prepared once per chunk. Inside the loop only the parameter values
            // change.
            cmd.Prepare();
            // This is set once per chunk because every row in the batch belongs to the same
            // operation.
            pOp.Value = opId;   // constant : lot = une seule opération
            int end = Math.Min(entries.Count, start + ChunkSize);
            for (int i = start; i < end; i++)
            {
                var (e, utc) = entries[i];
                pUtc.Value = ToIso(utc);
                pPath.Value = e.Path;
                pSize.Value = e.Size;
                pMethod.Value = MethodText(e.Method);
                pSuccess.Value = e.Success ? 1 : 0;
                pLocked.Value = e.Locked ? 1 : 0;
                pError.Value = (object?)e.Error ?? System.DBNull.Value;
                cmd.ExecuteNonQuery();
            }
            // Each chunk commits on its own, so when a later chunk fails the earlier ones stay
            // written. For example, 1,200 entries make three transactions of 500, 500 and 200
            // rows.
            tx.Commit();
        }
    }

    /// <summary>
    /// Insère une ligne de log pour une action qui n'est PAS une suppression
    /// (<see cref="JournalActions"/>). L'action est stockée telle quelle dans <c>method</c>,
    /// <c>size_bytes</c> est ramené à 0 au minimum et <c>locked</c> reste 0. Ces lignes ne
    /// comptent pas dans l'espace libéré (voir <see cref="Operations"/>).
    /// </summary>
    public void LogAction(long opId, string? path, long sizeBytes, string action, bool success, string? error, DateTime utc)
    {
        // An unknown action is rejected before any connection is opened, so nothing is written.
        if (!JournalActions.IsAction(action))
            throw new ArgumentException("Action inconnue : " + action, nameof(action));
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            INSERT INTO deletion_log(operation_id, utc, path, size_bytes, method, success, locked, error)
            VALUES ($op, $utc, $path, $size, $method, $success, 0, $error)
            """;
        cmd.Parameters.AddWithValue("$op", opId);
        cmd.Parameters.AddWithValue("$utc", ToIso(utc));
        // A null path is stored as an empty string because Query reads this column with GetString,
        // which cannot take NULL.
        cmd.Parameters.AddWithValue("$path", path ?? "");
        // A negative size is stored as 0.
        cmd.Parameters.AddWithValue("$size", System.Math.Max(0L, sizeBytes));
        cmd.Parameters.AddWithValue("$method", action);
        cmd.Parameters.AddWithValue("$success", success ? 1 : 0);
        cmd.Parameters.AddWithValue("$error", (object?)error ?? System.DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Clôt une opération : espace libre avant/après (null = non mesuré).</summary>
    public void EndOperation(long opId, long? freeBefore, long? freeAfter)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // An id that matches no operation updates nothing and raises no error.
        cmd.CommandText = "UPDATE operations SET free_before = $before, free_after = $after WHERE id = $id";
        // A null measurement is stored as SQL NULL, and Operations reads it back as null.
        cmd.Parameters.AddWithValue("$before", (object?)freeBefore ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$after", (object?)freeAfter ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$id", opId);
        cmd.ExecuteNonQuery();
    }

    // ---------- lecture

    /// <summary>Lignes de log dans l'intervalle UTC (inclusif), de la plus récente à la plus ancienne.</summary>
    public IReadOnlyList<JournalRow> Query(DateTime? fromUtc, DateTime? toUtc)
    {
        var rows = new List<JournalRow>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // l.id DESC breaks ties between rows that share a timestamp, so rows inside one batch keep
        // a stable reverse order.
        cmd.CommandText = """
            SELECT o.id, o.kind, o.title, l.utc, l.path, l.size_bytes, l.method, l.success, l.locked, l.error
            FROM deletion_log l JOIN operations o ON o.id = l.operation_id
            WHERE ($from IS NULL OR l.utc >= $from) AND ($to IS NULL OR l.utc <= $to)
            ORDER BY l.utc DESC, l.id DESC
            """;
        AddRange(cmd, fromUtc, toUtc);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(JournalRow.FromStored(
                r.GetInt64(0), r.GetString(1), r.GetString(2), FromIso(r.GetString(3)), r.GetString(4),
                r.GetInt64(5), r.GetString(6), r.GetInt64(7) != 0, r.GetInt64(8) != 0,
                r.IsDBNull(9) ? null : r.GetString(9)));
        return rows;
    }

    /// <summary>Opérations (plus récentes d'abord) avec totaux agrégés, dans l'intervalle UTC.</summary>
    public IReadOnlyList<OperationSummary> Operations(DateTime? fromUtc, DateTime? toUtc)
    {
        var result = new List<OperationSummary>();
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Le traçage (JournalActions) n'est pas une suppression : il est EXCLU du total libéré.
        cmd.CommandText = $"""
            SELECT o.id, o.kind, o.title, o.started_utc, o.estimated_bytes, o.free_before, o.free_after,
                   COALESCE(SUM(CASE WHEN l.success = 1 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN l.success = 0 AND l.locked = 1 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN l.success = 0 AND l.locked = 0 THEN 1 ELSE 0 END), 0),
                   COALESCE(SUM(CASE WHEN l.success = 1 AND l.method NOT IN {JournalActions.SqlList} THEN l.size_bytes ELSE 0 END), 0)
            FROM operations o LEFT JOIN deletion_log l ON l.operation_id = o.id
            WHERE ($from IS NULL OR o.started_utc >= $from) AND ($to IS NULL OR o.started_utc <= $to)
            GROUP BY o.id
            ORDER BY o.started_utc DESC, o.id DESC
            """;
        AddRange(cmd, fromUtc, toUtc);
        using var r = cmd.ExecuteReader();
        // The LEFT JOIN together with COALESCE keeps operations that have no log rows, with every
        // count and the freed total reading 0. Successful action rows add to the success count but
        // not to the bytes. A failed action row has locked = 0, so it counts as an ordinary
        // failure.
        while (r.Read())
            result.Add(new OperationSummary(
                r.GetInt64(0), r.GetString(1), r.GetString(2), FromIso(r.GetString(3)),
                r.GetInt64(4), r.IsDBNull(5) ? null : r.GetInt64(5), r.IsDBNull(6) ? null : r.GetInt64(6),
                (int)r.GetInt64(7), (int)r.GetInt64(8), (int)r.GetInt64(9), r.GetInt64(10)));
        return result;
    }

    /// <summary>
    /// A null bound is passed as DBNull, which turns off that side of the filter through "IS NULL".
    /// A given bound goes through ToIso, so it is compared in the same UTC text format as the
    /// stored values. Both bounds are inclusive.
    /// </summary>
    private static void AddRange(SqliteCommand cmd, DateTime? fromUtc, DateTime? toUtc)
    {
        cmd.Parameters.AddWithValue("$from", (object?)(fromUtc is { } a ? ToIso(a) : null) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$to", (object?)(toUtc is { } b ? ToIso(b) : null) ?? System.DBNull.Value);
    }
}
