using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Lanvaria.Core.Storage;

/// <summary>Base locale SQLite : scans, réglages, exclusions, opérations et journal des suppressions.</summary>
public sealed class LanvariaDb
{
    private readonly string _dbPath;

    /// <summary>
    /// A null path is kept as an empty string, so the failure only shows later, when Open throws
    /// IOException.
    /// </summary>
    public LanvariaDb(string dbPath) => _dbPath = dbPath ?? "";

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Lanvaria", "lanvaria.db");

    /// <summary>Seuil minimal d'octets libres pour qu'une compaction soit utile.</summary>
    public const long VacuumMinFreeBytes = 64L * 1024 * 1024;

    /// <summary>Vrai si l'espace libre dépasse le seuil et le quart de la taille du fichier.</summary>
    public static bool ShouldVacuum(long freelistCount, long pageSize, long pageCount)
    {
        // Non-positive values and a freelist larger than the whole file are rejected rather than
        // computed.
        if (freelistCount <= 0 || pageSize <= 0 || pageCount <= 0 || freelistCount > pageCount)
            return false;
        // Products are taken in double, so large page counts cannot overflow a long.
        var freeBytes = (double)freelistCount * pageSize;
        var fileBytes = (double)pageCount * pageSize;
        // Example with 4096-byte pages: 20,000 free of 60,000 pages gives 81,920,000 free bytes;
        // that exceeds 67,108,864 and a quarter of 245,760,000 (61,440,000), so the result is
        // true.
        return freeBytes > VacuumMinFreeBytes && freeBytes > fileBytes * 0.25;
    }

    /// <summary>Lit le nombre de pages libres, la taille de page et le nombre de pages de la base locale.</summary>
    public (long FreelistCount, long PageSize, long PageCount) ReadFreeSpace()
    {
        using var conn = Open();
        long Pragma(string name)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA " + name;
            return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        return (Pragma("freelist_count"), Pragma("page_size"), Pragma("page_count"));
    }

    /// <summary>Compacte la base par VACUUM, hors transaction.</summary>
    public void Vacuum()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "VACUUM";
        // VACUUM rewrites the whole file, so the timeout is raised to 600 seconds; it cannot run
        // inside a transaction, which is why no BeginTransaction is used here.
        cmd.CommandTimeout = 600;
        cmd.ExecuteNonQuery();
    }

    /// <summary>Ouvre la base, en activant les clés étrangères et en utilisant le journal <c>WAL</c>.</summary>
    public SqliteConnection Open()
    {
        if (string.IsNullOrWhiteSpace(_dbPath))
            throw new IOException("Chemin de la base locale vide.");
        // SQLite creates a missing database file but not its folder, so the directory is created
        // first.
        var dir = Path.GetDirectoryName(Path.GetFullPath(_dbPath));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _dbPath }.ToString());
        try
        {
            conn.Open();
            using var pragma = conn.CreateCommand();
            // foreign_keys is off by default and set per connection in SQLite, so it must be
            // enabled on every open for REFERENCES and ON DELETE CASCADE to be enforced.
            pragma.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL;";
            pragma.ExecuteNonQuery();
            return conn;
        }
        catch
        {
            // The caller never receives a connection that failed to open or configure, so it is
            // disposed here before rethrowing.
            conn.Dispose();
            throw;
        }
    }

    /// <summary>Applique les migrations incrémentales.</summary>
    public void Migrate()
    {
        using var conn = Open();
        long version;
        using (var read = conn.CreateCommand())
        {
            read.CommandText = "PRAGMA user_version";
            // A new file reports user_version 0, so every migration runs; a version at or above
            // Migrations.Length means nothing is left to apply.
            version = Convert.ToInt64(read.ExecuteScalar());
        }
        if (version >= Migrations.Length) return;   // déjà à jour

        using var tx = conn.BeginTransaction();
        for (var v = (int)version; v < Migrations.Length; v++)
        {
            using var migration = conn.CreateCommand();
            migration.Transaction = tx;
            migration.CommandText = Migrations[v] + $"\nPRAGMA user_version = {v + 1};";
            migration.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>Migrations du schéma ; l'élément d'indice i amène la base à la version i + 1.</summary>
    private static readonly string[] Migrations =
    [
        // v1 — schéma initial
        """
        CREATE TABLE scans(
            id INTEGER PRIMARY KEY,
            root TEXT NOT NULL,
            started_utc TEXT NOT NULL,
            duration_ms INTEGER NOT NULL,
            total_logical INTEGER NOT NULL,
            total_on_disk INTEGER NOT NULL,
            total_bytes INTEGER NOT NULL,
            free_bytes INTEGER NOT NULL,
            file_count INTEGER NOT NULL);
        CREATE INDEX ix_scans_root_started ON scans(root, started_utc);
        CREATE TABLE scan_dirs(
            scan_id INTEGER NOT NULL REFERENCES scans(id) ON DELETE CASCADE,
            path TEXT NOT NULL,
            logical INTEGER NOT NULL,
            on_disk INTEGER NOT NULL,
            file_count INTEGER NOT NULL,
            PRIMARY KEY(scan_id, path));
        CREATE TABLE settings(key TEXT PRIMARY KEY, value TEXT NOT NULL);
        CREATE TABLE exclusions(path TEXT PRIMARY KEY COLLATE NOCASE);
        CREATE TABLE operations(
            id INTEGER PRIMARY KEY,
            started_utc TEXT NOT NULL,
            kind TEXT NOT NULL,
            title TEXT NOT NULL,
            estimated_bytes INTEGER NOT NULL,
            free_before INTEGER,
            free_after INTEGER);
        CREATE TABLE deletion_log(
            id INTEGER PRIMARY KEY,
            operation_id INTEGER NOT NULL REFERENCES operations(id),
            utc TEXT NOT NULL,
            path TEXT NOT NULL,
            size_bytes INTEGER NOT NULL,
            method TEXT NOT NULL,
            success INTEGER NOT NULL,
            locked INTEGER NOT NULL,
            error TEXT);
        CREATE INDEX ix_deletion_log_utc ON deletion_log(utc);
        """
    ];
}
