using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Lanvaria.Core.Common;

/// <summary>
/// Nature réelle d'une lettre de lecteur : cible du périphérique DOS, alias SUBST,
/// disque local fixe.
/// </summary>
internal static class DriveProbe
{
    private const int ErrorInsufficientBuffer = 122;

    /// <summary>
    /// Cible active du périphérique DOS <paramref name="device"/> (« C: »), par exemple
    /// « \Device\HarddiskVolume3 », ou « \??\D:\Jeux » pour un alias SUBST. Lève
    /// <see cref="Win32Exception"/> si la lettre ne peut pas être interrogée.
    /// </summary>
    public static unsafe string DosDeviceTarget(string device)
    {
        var buffer = new char[260];
        while (true)
        {
            uint n;
            fixed (char* p = buffer) n = NativeMethods.QueryDosDevice(device, p, (uint)buffer.Length);
            if (n != 0)
            {
                // The buffer holds a list of null-terminated strings; the first is the mapping in
                // force.
                var end = Array.IndexOf(buffer, '\0', 0, (int)n);
                return new string(buffer, 0, end < 0 ? (int)n : end);
            }
            var error = Marshal.GetLastPInvokeError();
            if (error != ErrorInsufficientBuffer) throw new Win32Exception(error);
            buffer = new char[buffer.Length * 2];
        }
    }

    /// <summary>
    /// Une lettre SUBST pointe vers un chemin de l'espace « \??\ » (« \??\C:\dossier »,
    /// « \??\UNC\serveur\partage ») ; un volume ou un redirecteur réseau pointe vers un
    /// périphérique « \Device\... ».
    /// </summary>
    public static bool IsSubstTarget(string? target) =>
        target is not null && target.StartsWith(@"\??\", StringComparison.Ordinal);

    /// <summary>
    /// La racine « X:\ » est un disque local fixe et non un alias SUBST (qui se présente
    /// comme fixe lorsqu'il vise un dossier d'un disque fixe).
    /// </summary>
    public static bool IsLocalFixedRoot(string root) =>
        new DriveInfo(root).DriveType == DriveType.Fixed
        && !IsSubstTarget(DosDeviceTarget(root[..2]));
}
