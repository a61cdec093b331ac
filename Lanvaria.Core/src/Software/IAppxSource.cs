namespace Lanvaria.Core.Software;

/// <summary>
/// Supplies the per-user MSIX package inventory. Framework packages are not part of it.
/// </summary>
public interface IAppxSource
{
    /// <summary>
    /// The default Read reports no errors, so a source that can fail must override Read.
    /// </summary>
    IReadOnlyList<AppxPackageInfo> GetPackages();

    /// <summary>
    /// Measured packages together with an explicit failure when the package registry could not
    /// be read. Callers must treat <see cref="AppxReadResult.Errors"/> as uncertainty rather than a
    /// successful empty inventory: an empty failure-free result means "no packages".
    /// </summary>
    AppxReadResult Read() => new(GetPackages(), 0, []);
}
