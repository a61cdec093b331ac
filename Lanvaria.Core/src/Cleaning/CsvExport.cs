using System.Globalization;
using System.Text;
using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Journal export to CSV (UTF-8 with BOM, for Excel). Separator <c>;</c>: decimal
/// numbers in this environment are <c>fr-FR</c>, and <c>,</c> as a separator would
/// shift the columns in Excel. The size is exported both in bytes and in readable
/// units, exactly like the UI.
/// </summary>
public static class CsvExport
{
    public const string Header = "Date;Opération;Chemin;Taille (octets);Taille;Méthode;Résultat;Erreur";

    /// <summary>
    /// Writes to <paramref name="path"/> through a temporary file in the same directory,
    /// then moves it into place — same lesson as <see cref="AppSettingsStore"/>: a file
    /// reopened in another program ("wait for Excel to close it") must fail without
    /// truncating it.
    /// </summary>
    public static void Write(IEnumerable<JournalRow> rows, string path)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Resolving first puts the temporary file beside the target, so the final move stays on
        // one volume.
        var full = Path.GetFullPath(path);
        var temp = Path.Combine(Path.GetDirectoryName(full)!,
            "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true)))
            {
                writer.NewLine = "\r\n"; // CRLF: Excel reads each line as a record
                writer.WriteLine(Header);
                foreach (var r in rows)
                {
                    if (r.UnknownResult)
                    {
                        // Interrupted elevated removal: WE do not know which items went
                        // away. Blank path/size/format on purpose — writing the requested
                        // roots and the clean's `Method` would tell the user things that
                        // are not recorded. Only the explicitly unknown result, in French.
                        writer.Write(Field(r.Utc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture))); writer.Write(';');
                        writer.Write(Field(r.Title)); writer.Write(';');
                        // Three empty fields for path, size in bytes and readable size keep the
                        // header's eight columns aligned.
                        writer.Write(';'); writer.Write(';'); writer.Write(';');
                        writer.Write("Mode administrateur"); writer.Write(';');
                        writer.Write(Field("Résultat inconnu : le mode administrateur n'a pas rendu de rapport")); writer.Write(';');
                        writer.WriteLine();
                        continue;
                    }
                    writer.Write(Field(r.Utc.ToLocalTime().ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture))); writer.Write(';');
                    writer.Write(Field(r.Title)); writer.Write(';');
                    writer.Write(Field(r.Path)); writer.Write(';');
                    // Invariant culture writes a plain integer with no fr-FR digit grouping, so
                    // spreadsheets can sum the column.
                    writer.Write(r.SizeBytes.ToString(CultureInfo.InvariantCulture)); writer.Write(';');
                    writer.Write(Field(ByteFormat.Format(r.SizeBytes))); writer.Write(';');
                    writer.Write(r.Action is { } action
                        ? JournalActions.Label(action)
                        : r.Method == DeleteMethod.Permanent ? "Suppression définitive" : "Corbeille"); writer.Write(';');
                    // Locked only qualifies a failure; a successful row is "Réussi" whatever
                    // Locked holds.
                    writer.Write(r.Success ? "Réussi" : r.Locked ? "Verrouillé" : "Échec"); writer.Write(';');
                    writer.Write(Field(r.Error ?? ""));
                    writer.WriteLine();
                }
            }
            // Runs after the writer is disposed, so the content is flushed; if the target is open
            // elsewhere the move throws and the existing file is kept.
            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            // The half-written temporary file is removed and the original error still reaches the
            // caller.
            OwnFiles.TryDeleteFile(temp);
            throw;
        }
    }

    internal static string Field(string value)
    {
        // Formula injection in Excel/LibreOffice: a file NAME is attacker-controlled
        // (downloaded archives, bundles) and may start with any character.
        if (value.Length > 0 && value is ['\t' or '\r' or '+' or '-' or '=' or '@', ..])
        {
            value = "'" + value;
        }
        // Values holding ; " or a line break are quoted with inner quotes doubled: a"b;c becomes
        // "a""b;c".
        return value.AsSpan().IndexOfAny(";\"\r\n") < 0
            ? value
            : "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
