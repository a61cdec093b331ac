using System;
using System.Runtime.InteropServices;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Cleaning;

public sealed record RecycleBinQuery(bool Ok, long Size, long Items);

/// <summary>
/// Accès à la corbeille via l'API Shell, sans PowerShell (F5.2 c.3).
/// </summary>
public sealed class ShellRecycleBin : IRecycleBinShell
{
    public RecycleBinQuery Query(string driveRoot) => RecycleBin.Query(driveRoot);
    /// <summary>
    /// The raw HRESULT is returned for the caller to interpret instead of thrown.
    /// </summary>
    public int Empty(string driveRoot) => RecycleBin.EmptyRaw(driveRoot);
}

public static class RecycleBin
{
    private const uint NoConfirmation = 0x1, NoProgressUi = 0x2, NoSound = 0x4;

    /// <summary>
    /// Taille de la corbeille du lecteur; 0 si la requête échoue (F5.3 c.10).
    /// </summary>
    public static long SizeOf(string driveRoot) => Query(driveRoot).Size;

    /// <summary>Inspection non-destructrice pour l'estimateur d'espace.</summary>
    public static RecycleBinQuery Query(string driveRoot)
    {
        try
        {
            // SHQUERYRBINFO is packed differently in 32- and 64-bit processes, so the layout is
            // chosen by pointer size.
            if (IntPtr.Size == 8)
            {
                var info = new NativeMethods.RecycleBinInfo64
                {
                    Size = (uint)Marshal.SizeOf<NativeMethods.RecycleBinInfo64>()
                };
                // Zero is S_OK; any other HRESULT gives a failed query with zero totals, and
                // negative totals clamp to 0.
                return NativeMethods.SHQueryRecycleBin64(driveRoot, ref info) == 0
                    ? new RecycleBinQuery(true, Math.Max(0, info.Bytes), Math.Max(0, info.Items))
                    : new RecycleBinQuery(false, 0, 0);
            }
            var r32 = new NativeMethods.RecycleBinInfo32
            {
                Size = (uint)Marshal.SizeOf<NativeMethods.RecycleBinInfo32>()
            };
            return NativeMethods.SHQueryRecycleBin32(driveRoot, ref r32) == 0
                    ? new RecycleBinQuery(true, Math.Max(0, r32.Bytes), Math.Max(0, r32.Items))
                    : new RecycleBinQuery(false, 0, 0);
        }
        catch (Exception)
        {
            // An interop failure reports the same failed result as a non-zero HRESULT.
            return new RecycleBinQuery(false, 0, 0);
        }
    }

    /// <summary>Vide la corbeille du lecteur sans confirmation, interface ni son.</summary>
    public static void Empty(string driveRoot) =>
        Marshal.ThrowExceptionForHR(EmptyRaw(driveRoot));

    /// <summary>
    /// No owner window; the flags suppress confirmation, progress UI and sound.
    /// </summary>
    internal static int EmptyRaw(string driveRoot) => NativeMethods.SHEmptyRecycleBin(
        IntPtr.Zero, driveRoot, NoConfirmation | NoProgressUi | NoSound);
}
