/*
 * Builds JSON text for cache rule files: Rule gives one rule object whose descriptive fields are
 * fixed and whose paths array holds the single path given, and File wraps the rules in an object
 * at version 1.
 */
using System.Text.Json.Nodes;

namespace Lanvaria.Tests.Caches;

/// <summary>Writes cache rules in the form rules/caches.json takes.</summary>
internal static class RuleJson
{
    public static JsonObject Rule(string id, string path, string risk = "safe", string mode = "contents", bool permanent = true) => new()
    {
        ["id"] = id,
        ["name"] = "Cache " + id,
        ["category"] = "Applications",
        ["description"] = "Cache de démonstration.",
        ["consequence"] = "Aucune.",
        ["risk"] = risk,
        ["mode"] = mode,
        ["paths"] = new JsonArray(path),
        ["rebuilds"] = true,
        ["requiresAdmin"] = false,
        ["permanentDeleteAllowed"] = permanent,
    };

    public static string File(params JsonObject[] rules) =>
        new JsonObject { ["version"] = 1, ["rules"] = new JsonArray(rules) }.ToJsonString();
}
