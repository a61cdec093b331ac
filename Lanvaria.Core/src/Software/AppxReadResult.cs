namespace Lanvaria.Core.Software;
/// <summary>
/// Distinguishes "the package registry has no packages" from "the package registry could not be
/// measured", so callers never treat a failure as authority for deleting application data.
/// Unmeasurable packages are skipped, not guessed.
/// </summary>
public sealed record AppxReadResult(IReadOnlyList<AppxPackageInfo> Packages, int Skipped, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// Init-only and 0 unless set; counted apart from Skipped and Errors.
    /// </summary>
    public int LocationFailures { get; init; }
}
