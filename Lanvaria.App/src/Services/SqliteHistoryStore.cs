/*
 * Reads deletion history from two SQLite tables: operations, and deletion_log with one row per
 * path handled. Operations takes its list of operations from the JournalRepository, then adds each
 * operation's delete methods and, when a path filter is given, keeps only the operations that have
 * a matching row. Entries and Rows build SQL queries whose columns follow a fixed order and pass
 * them to Read, which turns each result row into a JournalRow. Every path filter goes through
 * LikePattern and AddFilter into the $like parameter, where SQL NULL means no filter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.Services;

/// <summary>
/// Implémentation SQLite de l'historique, lue sur la base <see cref="LanvariaDb"/>
/// et le <see cref="JournalRepository"/>.
/// </summary>
public sealed class SqliteHistoryStore : IHistoryStore
{
    /// <summary>
    /// The column order here must match the indexes 0 to 9 used by Read.
    /// </summary>
    private const string Select =
        "SELECT o.id, o.kind, o.title, l.utc, l.path, l.size_bytes, l.method, l.success, l.locked, l.error\n" +
        "FROM deletion_log l JOIN operations o ON o.id = l.operation_id";

    /// <summary>
    /// A NULL $like makes the condition true for every row. Backslash is the escape character that
    /// LikePattern relies on.
    /// </summary>
    private const string PathCondition = "($like IS NULL OR l.path LIKE $like ESCAPE '\\')";

    private readonly LanvariaDb _db;
    private readonly JournalRepository _journal;

    public SqliteHistoryStore(LanvariaDb db, JournalRepository journal)
    {
        _db = db;
        _journal = journal;
    }

    /// <summary>
    /// UTC au format aller-retour (« 2026-05-18T09:30:00.0000000Z ») — le
    /// format du journal, dans lequel les bornes et les instants sont
    /// comparés textuellement côté SQLite.
    /// </summary>
    private static string ToIso(DateTime d) =>
        (d.Kind == DateTimeKind.Utc ? d : d.ToUniversalTime()).ToString("O", CultureInfo.InvariantCulture);

    /// <summary>Filtre de chemin → motif <c>LIKE ... ESCAPE '\'</c> ; vide → null.</summary>
    internal static string? LikePattern(string? filter)
    {
        // An empty or whitespace-only filter gives null, which means no filtering at all.
        if (string.IsNullOrWhiteSpace(filter)) return null;
        // Backslashes are doubled first so that the escapes added after them are not doubled
        // again. For example, " a_b% " becomes "a\_b\%", then the pattern "%a\_b\%%", which
        // matches that literal text anywhere in the path.
        string escaped = filter.Trim()
            .Replace("\\", "\\\\")
            .Replace("%", "\\%")
            .Replace("_", "\\_");
        return $"%{escaped}%";
    }

    private static void AddFilter(SqliteCommand cmd, string? filter)
        => cmd.Parameters.AddWithValue("$like", (object?)LikePattern(filter) ?? System.DBNull.Value);

    /// <summary>
    /// Liste les opérations dans la fenêtre. Les méthodes distinctes d'une
    /// opération sont lues depuis le journal ; avec un filtre de chemin, seules
    /// les opérations ayant une entrée correspondante sont gardées.
    /// </summary>
    public IReadOnlyList<HistoryOperation> Operations(DateTime? fromUtc, DateTime? toUtc, string? pathFilter)
    {
        // This list already has the date window applied and sets the order of the result.
        IReadOnlyList<OperationSummary> all = _journal.Operations(fromUtc, toUtc);
        var methods = new Dictionary<long, List<DeleteMethod>>();
        var matching = new HashSet<long>();

        using var conn = _db.Open();
        using (var cmd = conn.CreateCommand())
        {
            // Methods listed in JournalActions.SqlList are left out. DISTINCT gives each method at
            // most once per operation. Any stored method other than "Permanent" is read as
            // RecycleBin.
            cmd.CommandText = $"SELECT DISTINCT operation_id, method FROM deletion_log WHERE method NOT IN {JournalActions.SqlList}";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                long id = reader.GetInt64(0);
                if (!methods.TryGetValue(id, out List<DeleteMethod>? list)) methods[id] = list = new List<DeleteMethod>();
                list.Add(reader.GetString(1) == "Permanent" ? DeleteMethod.Permanent : DeleteMethod.RecycleBin);
            }
        }

        // Decided with the same rule as the pattern, so a whitespace-only filter keeps every
        // operation.
        bool filtered = LikePattern(pathFilter) is not null;
        if (filtered)
        {
            using var cmd = conn.CreateCommand();
            // Matching ids are gathered across all operations and then intersected with the
            // windowed list below.
            cmd.CommandText = $"SELECT DISTINCT l.operation_id FROM deletion_log l WHERE {PathCondition}";
            AddFilter(cmd, pathFilter);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) matching.Add(reader.GetInt64(0));
        }

        // An operation with no counted methods gets an empty list rather than being dropped.
        return all
            .Where(o => !filtered || matching.Contains(o.Id))
            .Select(o => new HistoryOperation(o, methods.TryGetValue(o.Id, out List<DeleteMethod>? m) ? m : System.Array.Empty<DeleteMethod>()))
            .ToList();
    }

    /// <summary>Entrées d'une opération, échecs d'abord puis ordre d'écriture.</summary>
    public IReadOnlyList<JournalRow> Entries(long operationId, string? pathFilter)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // Les échecs remontent (success ASC, 0 = échec), chaque groupe restant
        // dans l'ordre d'écriture.
        cmd.CommandText = Select +
            $" WHERE l.operation_id = $op AND {PathCondition} ORDER BY l.success ASC, l.id ASC";
        // Both parameters must be bound before Read. Without $like the query would not run.
        cmd.Parameters.AddWithValue("$op", operationId);
        AddFilter(cmd, pathFilter);

        return Read(cmd);
    }

    public IReadOnlyList<JournalRow> Rows(DateTime? fromUtc, DateTime? toUtc, string? pathFilter)
    {
        // The first branch returns log rows for operations started inside the window. The second
        // adds one placeholder row for each "caches-admin" operation that has no log rows, and
        // only when no path filter is set. That row has an empty path, size 0, success 0 and
        // unknown = 1. Rows are sorted by start time and then operation id, both newest first,
        // with lid keeping log order inside an operation. The placeholder's lid is 0.
        const string SelectSql =
            "SELECT o.id, o.kind, o.title, l.utc, l.path, l.size_bytes, l.method, l.success, l.locked, l.error,\n" +
            "       o.started_utc AS s, l.id AS lid, 0 AS unknown\n" +
            "FROM deletion_log l JOIN operations o ON o.id = l.operation_id\n" +
            "WHERE ($from IS NULL OR o.started_utc >= $from) AND ($to IS NULL OR o.started_utc <= $to) AND ($like IS NULL OR l.path LIKE $like ESCAPE '\\')\n" +
            "UNION ALL\n" +
            "SELECT o.id, o.kind, o.title, o.started_utc, '', 0, 'Permanent', 0, 0, NULL, o.started_utc AS s, 0 AS lid, 1 AS unknown\n" +
            "FROM operations o\n" +
            "WHERE o.kind = $admin AND $like IS NULL\n" +
            "  AND ($from IS NULL OR o.started_utc >= $from) AND ($to IS NULL OR o.started_utc <= $to)\n" +
            "  AND NOT EXISTS (SELECT 1 FROM deletion_log x WHERE x.operation_id = o.id)\n" +
            "ORDER BY s DESC, 1 DESC, lid ASC";

        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = SelectSql;
        // The bounds are turned into the same round-trip UTC text as the journal, so SQLite's text
        // comparison matches time order. A value of another Kind is converted with ToUniversalTime
        // first.
        cmd.Parameters.AddWithValue("$from", (object?)(fromUtc is null ? null : ToIso(fromUtc.Value)) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$to", (object?)(toUtc is null ? null : ToIso(toUtc.Value)) ?? System.DBNull.Value);
        cmd.Parameters.AddWithValue("$admin", "caches-admin");
        AddFilter(cmd, pathFilter);
        return Read(cmd);
    }

    /// <summary>
    /// Lit les lignes du journal. Quand la requête fournit la colonne
    /// « unknown » (13e colonne), les lignes marquées sont signalées
    /// « Résultat inconnu ».
    /// </summary>
    private static List<JournalRow> Read(SqliteCommand cmd)
    {
        var rows = new List<JournalRow>();
        using var reader = cmd.ExecuteReader();
        // Select yields 10 columns while the Rows query yields 13, so only Rows results are
        // checked for the unknown marker at index 12.
        bool hasResultMarker = reader.FieldCount > 12;
        while (reader.Read())
        {
            // RoundtripKind keeps the trailing Z, so the parsed time comes back as UTC.
            var row = JournalRow.FromStored(
                id: reader.GetInt64(0),
                kind: reader.GetString(1),
                title: reader.GetString(2),
                utc: DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                path: reader.GetString(4),
                sizeBytes: reader.GetInt64(5),
                method: reader.GetString(6),
                success: reader.GetInt64(7) != 0,
                locked: reader.GetInt64(8) != 0,
                error: reader.IsDBNull(9) ? null : reader.GetString(9));
            // Only the marked placeholder rows get UnknownResult set; every other row is returned
            // as read.
            rows.Add(hasResultMarker && reader.GetInt64(12) != 0 ? row with { UnknownResult = true } : row);
        }
        return rows;
    }
}
