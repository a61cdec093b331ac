using System.Text.Json.Nodes;
using Lanvaria.Core.Caches;

namespace Lanvaria.Tests.Caches;

public class CacheRuleLoaderTests
{
    /// <summary>
    /// One valid rule « demo » beside a valid rule « other », with <paramref name="field"/> set to
    /// the raw JSON <paramref name="value"/> (removed when null): the whole file is refused, and the
    /// refusal names the rule and the field at fault.
    /// </summary>
    [Theory]
    [InlineData("name", null, "demo", "name")]
    [InlineData("category", "\"Divers\"", "demo", "category")]
    [InlineData("risk", "\"low\"", "demo", "risk")]
    [InlineData("mode", "\"delete\"", "demo", "mode")]
    [InlineData("paths", null, "demo", "paths")]
    [InlineData("paths", "[]", "demo", "paths")]                                   // contents without a path
    [InlineData("paths", "[\"Temp\\\\Cache\"]", "demo", "paths")]                  // relative
    [InlineData("paths", "[\"%LOCALAPPDATA%\\\\..\\\\Cache\"]", "demo", "paths")]  // climbs out
    [InlineData("paths", "[\"%LOCALAPPDATA%\\\\**\"]", "demo", "paths")]
    [InlineData("paths", "[\"%LOCALAPPDATA%/Cache\"]", "demo", "paths")]           // '/' separator
    [InlineData("paths", "[\"%LOCALAPPDATA%Cache\"]", "demo", "paths")]            // no '\' after the variable
    [InlineData("mode", "\"recycleBin\"", "demo", "paths")]                        // recycleBin takes no path
    [InlineData("mode", "\"infoOnly\"", "demo", "officialCommand")]
    [InlineData("processes", "[\"steam.exe\"]", "demo", "processes")]
    [InlineData("risk", "\"decide\"", "demo", "permanentDeleteAllowed")]           // permanent only when safe
    [InlineData("rebuilds", "\"true\"", "demo", "rebuilds")]
    [InlineData("requiresAdmin", null, "demo", "requiresAdmin")]
    [InlineData("id", "\"OTHER\"", "OTHER", "id")]                                 // duplicate, any case
    public void Bad_rule_refuses_the_file_naming_rule_and_field(string field, string? value, string ruleId, string expectedField)
    {
        var rule = RuleJson.Rule("demo", "%LOCALAPPDATA%\\Demo\\Cache");
        if (value is null) rule.Remove(field);
        else rule[field] = JsonNode.Parse(value);

        var error = Assert.Throws<RuleFormatException>(() =>
            CacheRuleLoader.Parse(RuleJson.File(RuleJson.Rule("other", "%TEMP%"), rule)));

        Assert.Equal(ruleId, error.RuleId);
        Assert.Equal(expectedField, error.Field);
    }

    [Theory]
    [InlineData("{ \"version\": 1, ", "json")]
    [InlineData("{ \"version\": 2, \"rules\": [] }", "version")]
    [InlineData("{ \"version\": 1 }", "rules")]
    [InlineData("{ \"version\": 1, \"rules\": [ 1 ] }", "rule")]
    public void Bad_file_is_refused(string json, string expectedField)
    {
        var error = Assert.Throws<RuleFormatException>(() => CacheRuleLoader.Parse(json));
        Assert.Equal(expectedField, error.Field);
    }
}
