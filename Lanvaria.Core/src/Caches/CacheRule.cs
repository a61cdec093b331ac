using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Caches;

/// <summary>
/// One cache rule loaded from rules.json.
/// </summary>
/// <param name="Id">Stable slug, e.g. "chrome-cache". Used for UI selection and audit log keys.</param>
/// <param name="Name">Display name shown in the cache list (e.g. "Chrome cache").</param>
/// <param name="Category">Group name of the rule. Free-form so users can add their own group names.</param>
/// <param name="Paths">Absolute or wildcarded paths the rule scans.</param>
/// <param name="Description">Free-text description shown in the list.</param>
/// <param name="Risk">Risk level of clearing this cache.</param>
/// <param name="Rebuilds">True when the data is rebuilt automatically; false for one-time data.</param>
/// <param name="Consequence">One sentence in plain English explaining what the user gives up by clearing this cache.</param>
/// <param name="Processes">Process names that should be closed before cleaning (e.g. "chrome", "teams").</param>
/// <param name="OfficialCommand">The official command run for this rule, or null when there is none.</param>
/// <param name="RequiresAdmin">True when the rule needs admin to read or delete.</param>
/// <param name="PermanentDeleteAllowed">True when the user may opt into "Delete permanently".</param>
/// <param name="Mode">Delete mode of the rule. Path rules map onto <see cref="Lanvaria.Core.Cleaning.DeleteMethod"/>.</param>
public sealed record CacheRule(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("category")] string Category,
    [property: JsonPropertyName("paths")] IReadOnlyList<string> Paths,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("risk")] RiskLevel Risk,
    [property: JsonPropertyName("rebuilds")] bool Rebuilds,
    [property: JsonPropertyName("consequence")] string Consequence,
    [property: JsonPropertyName("processes")] IReadOnlyList<string> Processes,
    [property: JsonPropertyName("official_command")] string? OfficialCommand,
    [property: JsonPropertyName("requires_admin")] bool RequiresAdmin,
    [property: JsonPropertyName("permanent_delete_allowed")] bool PermanentDeleteAllowed,
    [property: JsonPropertyName("mode")] RuleMode Mode);
