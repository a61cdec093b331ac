using Lanvaria.Core.Common;

namespace Lanvaria.Core.Software;

/// <summary>
/// A single installed application as reported by an Add/Remove Programs
/// registry entry. This is the detector's **evidence** — it is never
/// treated as a safe-to-delete path on its own.
/// </summary>
/// <remarks>
/// <para>
/// Each field maps back to a well-known Uninstall-key value:
/// <c>DisplayName</c> → <c>DisplayName</c>, <c>Publisher</c> →
/// <c>Publisher</c>, <c>InstallLocation</c> → <c>InstallLocation</c>,
/// <c>UninstallString</c> → <c>UninstallString</c>,
/// <c>EstimatedSizeBytes</c> → <c>EstimatedSize</c> (which Windows
/// reports in kilobytes — the scanner converts to bytes here).
/// </para>
/// <para>
/// Several fields are reported by some installers but not others; they
/// are nullable rather than empty-string so callers can tell
/// "installer left this blank" from "installer explicitly wrote blank."
/// </para>
/// </remarks>
/// <param name="InferredLocation">
/// A fallback location inferred from a path mentioned in the
/// uninstall command, when <see cref="InstallLocation"/> was absent
/// or broad. Null when no better inference exists. This is a
/// *weaker* signal the matcher can still use; it never becomes
/// ownership evidence.
/// </param>
/// <param name="QuietUninstallString">
/// The installer's explicit silent/no-GUI uninstall command, when it
/// supplies one — more reliable automation than guessing an
/// unattended flag for <see cref="UninstallString"/>.
/// </param>
public sealed record InstalledProgram(
    string KeyName,
    string? DisplayName,
    string? Publisher,
    string? InstallLocation,
    string? UninstallString,
    long? EstimatedSizeBytes,
    Hive Hive,
    string? DisplayVersion = null,
    string? DisplayIcon = null,
    string? InstallSource = null,
    bool SystemComponent = false,
    string? ParentKeyName = null,
    DateTime? InstallDate = null,
    string? InferredLocation = null,
    string? QuietUninstallString = null)
{
    /// <summary>
    /// True when <see cref="InstallLocation"/> looked like a broad
    /// directory (<c>C:\Program Files</c>, the user profile, a drive
    /// root, etc.) and was therefore discarded rather than used as a
    /// location. Surfacing this lets the detail view explain *why* a
    /// location is missing.
    /// </summary>
    public bool LocationIsBroad { get; init; }

    /// <summary>
    /// True when <see cref="DisplayName"/> was a Windows shell resource
    /// reference (<c>@shell32.dll,-9339</c>) that resolution could not
    /// produce a clean name for. Ownership matching refuses to match on
    /// or against such a name — it is not evidence.
    /// </summary>
    public bool NameIsResourceReference { get; init; }
}
