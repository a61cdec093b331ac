using System.Runtime.InteropServices;

namespace Lanvaria.Core.Backup.KnownLocations;

/// <summary>
/// Dossiers connus que <see cref="Environment.SpecialFolder"/> ignore (Téléchargements, Jeux
/// enregistrés), lus par l'API Shell : elle suit un dossier déplacé ou redirigé (OneDrive).
/// </summary>
public static class KnownFolderPaths
{
    /// <summary>FOLDERID_Downloads.</summary>
    public static readonly Guid DownloadsId = new("374DE290-123F-4565-9164-39C4925E467B");

    /// <summary>FOLDERID_SavedGames.</summary>
    private static readonly Guid SavedGamesId = new("4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4");

    /// <summary>Chemin du dossier connu, ou null si le Shell ne le donne pas.</summary>
    public static string? TryGet(Guid id)
    {
        try
        {
            // The buffer is freed whether the call succeeds or not, as the Shell requires.
            var hr = SHGetKnownFolderPath(id, 0, IntPtr.Zero, out var buffer);
            try { return hr == 0 && Marshal.PtrToStringUni(buffer) is { Length: > 0 } path ? path : null; }
            finally { Marshal.FreeCoTaskMem(buffer); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Téléchargements ; à défaut, le dossier par défaut sous le profil donné.</summary>
    public static string Downloads(string userProfile) =>
        TryGet(DownloadsId) ?? Path.Combine(userProfile, "Downloads");

    /// <summary>Jeux enregistrés ; à défaut, le dossier par défaut sous le profil donné.</summary>
    public static string SavedGames(string userProfile) =>
        TryGet(SavedGamesId) ?? Path.Combine(userProfile, "Saved Games");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);
}
