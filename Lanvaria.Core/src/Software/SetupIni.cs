using System;
using System.IO;

namespace Lanvaria.Core.Software;

/// <summary>
/// Le <c>Setup.ini</c> qu'InstallShield laisse dans chaque dossier de
/// <c>InstallShield Installation Information</c> : sa section <c>[Startup]</c> nomme le produit.
/// </summary>
public static class SetupIni
{
    public const string FileName = "Setup.ini";

    /// <summary>Le nom du produit (<c>[Startup] Product=</c>), ou <c>null</c> si le fichier manque, est illisible ou ne le donne pas.</summary>
    public static string? ProductName(string folder)
    {
        try
        {
            var file = Path.Combine(folder, FileName);
            if (!File.Exists(file))
            {
                return null;
            }

            string? section = null;
            // ReadLines honours a UTF-16 byte order mark, which InstallShield often writes.
            foreach (var raw in File.ReadLines(file))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                    continue;
                }

                var equals = line.IndexOf('=');
                if (equals > 0
                    && string.Equals(section, "Startup", StringComparison.OrdinalIgnoreCase)
                    && line[..equals].Trim().Equals("Product", StringComparison.OrdinalIgnoreCase))
                {
                    var value = line[(equals + 1)..].Trim().Trim('"').Trim();
                    return value.Length == 0 ? null : value;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Unreadable: the product stays unknown.
        }

        return null;
    }
}
