using System.Text.Json.Serialization;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// A confirmable list of removals: one cleaning operation, already fully described.
/// </summary>
/// <remarks>
/// <para><see cref="Method"/> is the method the plan uses. When the run requires administrator
/// rights, <see cref="Create"/> forces it to <see cref="DeleteMethod.Permanent"/>.</para>
///
/// <para>Items are never trusted as built. <see cref="Create"/> runs every one of them through the
/// <see cref="PathGuard"/>. An item the guard will not permit still travels in the plan — as a
/// <see cref="CleanItem.Refusal"/> naming the reason — so the report can count and explain
/// everything that was found but could not be touched. <see cref="CleanExecutor"/> still applies its
/// own checks.</para>
///
/// <para>The constructor is open so the tests can pin down the result's shape directly.</para>
/// </remarks>
public sealed record CleanPlan(
    string Kind,
    string Title,
    IReadOnlyList<CleanItem> Items,
    DeleteMethod Method,
    bool RequiresAdmin,
    IReadOnlyList<string> ProcessesToClose)
{
    /// <summary>The operation that may name installer files.</summary>
    public const string OldInstallersKind = "vieux-installeurs";

    /// <summary>
    /// The operation that empties the caches only the administrator run reaches.
    /// </summary>
    public const string CachesAdminKind = "caches-admin";

    /// <summary>Total allocated size of the permitted items, used for progress and for the cleaned-size estimate.</summary>
    [JsonIgnore]
    public long TotalBytes => Saturating.Sum((Items ?? Array.Empty<CleanItem>())
        .Where(i => i is not null && i.Refusal is null)
        .Select(i => i.SizeOnDisk));

    /// <summary>
    /// Whether the plan is permanent because this run requires administrator rights.
    /// </summary>
    [JsonIgnore]
    public bool IsPermanentBecauseAdmin => RequiresAdmin;

    /// <summary>
    /// A folder emptied in place is judged only by MayEmpty, with no installer exemption. Anything
    /// else passes when the guard does not protect it or the exemption applies.
    /// </summary>
    private static bool Allowed(PathGuard guard, CleanItem i, string kind, DeleteMethod method, bool requiresAdmin, out string? reason) =>
        i.IsDirectory && i.ContentsOnly
            ? guard.MayEmpty(i.Path, out reason)
            : !guard.IsProtected(i.Path, out reason) || IsOldInstallerExemption(guard, i, kind, method, requiresAdmin);

    /// <summary>
    /// The exemption this plan honours from <see cref="PathGuard.IsProtected"/>: a
    /// <c>vieux-installeurs</c> plan, run without administrator rights and with the reversible
    /// method, asking to recycle one installer file that
    /// <see cref="PathGuard.MayRecycleOldInstaller"/> accepts.
    /// </summary>
    internal static bool IsOldInstallerExemption(PathGuard guard, CleanItem i,
        string? kind, DeleteMethod method, bool requiresAdmin) =>
        string.Equals(kind, OldInstallersKind, StringComparison.Ordinal)
        && method == DeleteMethod.RecycleBin && !requiresAdmin && !i.IsDirectory && !i.ContentsOnly
        && guard.MayRecycleOldInstaller(i.Path, out _);

    /// <summary>
    /// Builds a plan through the guard: every item the guard permits is stored as is, and every
    /// other one is stored with its reason. A refusal the caller already put on the item is kept
    /// and wins.
    /// </summary>
    /// <param name="guard">The protection rules every item has to pass.</param>
    /// <param name="kind">The operation, recorded for the report and for the kind constants.</param>
    /// <param name="title">The screen's heading will repeat this, so it is written in full.</param>
    /// <param name="items">The proposed removals, in plan order.</param>
    /// <param name="method">
    /// The requested method. Kept as asked unless <paramref name="requiresAdmin"/> forces
    /// permanent deletion.
    /// </param>
    /// <param name="requiresAdmin">
    /// Whether removing these items is what made this run need elevation. If so permanent deletion
    /// is forced and the decision is recorded here for the report.
    /// </param>
    /// <param name="processesToClose">
    /// The named processes to check for when cleaning starts, kept as given.
    /// </param>
    public static CleanPlan Create(
        PathGuard guard,
        string kind,
        string title,
        IEnumerable<CleanItem> items,
        DeleteMethod method,
        bool requiresAdmin,
        IEnumerable<string>? processesToClose = null)
    {
        ArgumentNullException.ThrowIfNull(guard);

        // Forced first and then passed to the checks, so an admin plan is judged under Permanent.
        // It never receives the old-installer exemption, which needs Reversible and no admin.
        var finalMethod = requiresAdmin ? DeleteMethod.Permanent : method;
        var stored = items.Select(i => i with
        {
            Refusal = i.Refusal ?? (Allowed(guard, i, kind, finalMethod, requiresAdmin, out var why) ? null : CleanMessages.Protected(why!)),
        }).ToList();
        // A null process list becomes an empty one. Both lists are materialized here, so the plan
        // holds its own copies of the caller's sequences.
        return new CleanPlan(kind, title, stored, finalMethod, requiresAdmin, processesToClose?.ToList() ?? new());
    }
}
