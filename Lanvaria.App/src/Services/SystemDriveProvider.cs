using System.Collections.Generic;
using System.Threading.Tasks;
using Lanvaria.Core.Drives;

namespace Lanvaria.App.Services;

/// <summary>
/// Fournisseur <see cref="IDriveProvider"/> réel : lit les volumes fixes du
/// poste via <see cref="DriveInfoService"/>, hors du thread appelant.
/// </summary>
public sealed class SystemDriveProvider : IDriveProvider
{
    private readonly DriveInfoService _drives;

    public SystemDriveProvider(DriveInfoService drives)
    {
        _drives = drives;
    }

    /// <summary>
    /// Task.Run keeps the drive enumeration off the calling thread, for example the UI thread.
    /// </summary>
    public Task<IReadOnlyList<DriveCard>> GetFixedDrivesAsync()
        => Task.Run(() => _drives.GetFixedDrives());
}
