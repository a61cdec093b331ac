using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Lanvaria.Core.Storage;

/// <summary>
/// Réglages persistés dans la base locale. Une valeur absente ou invalide retombe sur la valeur par défaut ;
/// une valeur inférieure à 1 n'est jamais écrite.
/// </summary>
public sealed class SettingsRepository
{
    private readonly LanvariaDb _db;

    private const string StaleGameKey = "stale_game_months";
    private const string InstallerKey = "installer_max_age_days";

    public SettingsRepository(LanvariaDb db) => _db = db;

    /// <summary>Ancienneté, en mois, au-delà de laquelle un jeu non touché est signalé ; <c>6</c> par défaut.</summary>
    public int StaleGameMonths
    {
        get => ReadInt(StaleGameKey, 6);
        set => WriteInt(StaleGameKey, value);
    }

    /// <summary>Ancienneté, en jours, au-delà de laquelle un installeur est signalé ; <c>30</c> par défaut.</summary>
    public int InstallerMaxAgeDays
    {
        get => ReadInt(InstallerKey, 30);
        set => WriteInt(InstallerKey, value);
    }

    /// <summary>
    /// Read fresh from the database on every access. OrdinalIgnoreCase matches the NOCASE column.
    /// </summary>
    public IReadOnlySet<string> Exclusions
    {
        get
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var conn = _db.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT path FROM exclusions";
            using var rd = cmd.ExecuteReader();
            while (rd.Read()) set.Add(rd.GetString(0));
            return set;
        }
    }

    /// <summary>Ajoute un dossier à exclure (idempotent) ; le chemin doit être absolu et il est normalisé, sans séparateur final.</summary>
    public void AddExclusion(string path)
    {
        var full = Normalize(path);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // With the NOCASE primary key, adding the same path again in another case does nothing.
        cmd.CommandText = "INSERT OR IGNORE INTO exclusions(path) VALUES ($p)";
        cmd.Parameters.AddWithValue("$p", full);
        cmd.ExecuteNonQuery();
    }

    public void RemoveExclusion(string path)
    {
        var full = Normalize(path);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        // The column's NOCASE collation makes this match case-insensitive.
        cmd.CommandText = "DELETE FROM exclusions WHERE path = $p";
        cmd.Parameters.AddWithValue("$p", full);
        cmd.ExecuteNonQuery();
    }

    private static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
            throw new ArgumentException("Un chemin absolu est requis.", nameof(path));
        // Resolves "." and ".." segments, e.g. C:\a\..\b\ becomes C:\b\.
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        // A drive root keeps its separator ("C:\" stays "C:\"), while "C:\Temp\" becomes
        // "C:\Temp".
        return full.Length > root.Length ? full.TrimEnd('\\') : full;
    }

    private int ReadInt(string key, int fallback)
    {
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM settings WHERE key = $k";
        cmd.Parameters.AddWithValue("$k", key);
        var raw = cmd.ExecuteScalar() as string;
        // Zero, negative, non-text or unparsable stored values all give the fallback.
        return raw != null && int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 1
            ? v : fallback;
    }

    private void WriteInt(string key, int value)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(value, 1);
        using var conn = _db.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT INTO settings(key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", value.ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }
}
