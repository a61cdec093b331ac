using Lanvaria.Core.Drives;

namespace Lanvaria.App.Services;

/// <summary>Les disques fixes du poste, lus hors du thread appelant.</summary>
public interface IDriveProvider
{
    Task<IReadOnlyList<DriveCard>> GetFixedDrivesAsync();
}
