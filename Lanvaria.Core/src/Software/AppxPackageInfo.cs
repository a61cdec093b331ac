namespace Lanvaria.Core.Software;
/// <summary>
/// A package in the per-user MSIX inventory, carrying the manifest values the
/// family name alone cannot provide, including its install location.
/// </summary>
public sealed record AppxPackageInfo(string Name, string FullName, string Publisher, string InstallLocation)
{
    private readonly string? _familyName;

    /// <summary>
    /// Keeps the first and last '_' segments: "A_1.0_x64__pub" splits into five, giving "A_pub".
    /// Null input, fewer than five segments, or an empty first or last segment gives null.
    /// </summary>
    public static string? FromFullName(string? fullName)
    {
        var segments = fullName?.Split('_');
        return segments is { Length: >= 5 } && segments[0].Length > 0 && segments[^1].Length > 0
            ? $"{segments[0]}_{segments[^1]}"
            : null;
    }
    /// <summary>
    /// The <c>&lt;Name&gt;_&lt;PublisherId&gt;</c> join key. Uses the value set explicitly when
    /// one was given; otherwise it is derived from <see cref="FullName"/>.
    /// </summary>
    public string? PackageFamilyName
    {
        // An explicitly set value wins even if it disagrees with FullName; setting null falls back
        // to derivation.
        get => _familyName ?? FromFullName(FullName);
        init => _familyName = value;
    }
}
