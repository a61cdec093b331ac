/*
 * Tests the demo rules switch. ValidatedDemoRules refuses each bad value of --demo-rules with a
 * French message and returns no folder. When the switch is absent, it gives neither a folder nor
 * an error. A demo folder whose caches.json is invalid or missing loads with an error and no
 * rules, and stays marked as demo.
 */
using Lanvaria.App.Services;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Caches;

public class DemoRulesTests
{
    private const string Expected = "--demo-rules attend un dossier lanvaria-demo-… existant de ton dossier temporaire (%LOCALAPPDATA%\\Temp).";
    private const string Refused = "--demo-rules refusé : ";
    private const string StartsWithout = " Lanvaria démarre sans les règles de démonstration.";

    /// <summary>
    /// <paramref name="value"/>: null for no switch, "" for the switch given last, « missing » for
    /// an absolute folder that does not exist, « outside » for one outside %LOCALAPPDATA%\Temp.
    /// </summary>
    [Theory]
    [InlineData(null, null)]
    [InlineData("", Expected)]
    [InlineData("rules", Expected)]
    [InlineData("//serveur/partage", Expected)]
    [InlineData("missing", Refused)]
    [InlineData("outside", Refused)]
    public void Refused_demo_folder_says_why_and_starts_on_the_shipped_rules(string? value, string? expected)
    {
        using var tree = new TempTree();
        // "missing" and "outside" use absolute paths in the tree. The local app data given below
        // is tree\AppData, so the tree root lies outside its Temp.
        var args = value switch
        {
            null => new[] { "--page", "caches" },
            "" => new[] { "--page", "caches", "--demo-rules" },
            "missing" => new[] { "--demo-rules", Path.Combine(tree.Root, "absent") },
            "outside" => new[] { "--demo-rules", tree.Root },
            _ => new[] { "--demo-rules", value },
        };

        // Every row is refused, so accepted is always null.
        var accepted = MachineCleaningBootstrap.ValidatedDemoRules(args, Path.Combine(tree.Root, "AppData"), out var error);

        Assert.Null(accepted);
        if (expected is null)
        {
            Assert.Null(error);
            return;
        }

        // Each refusal begins with its reason and ends by saying Lanvaria starts without the demo
        // rules.
        Assert.StartsWith(expected, error);
        Assert.EndsWith(StartsWithout, error);
        if (value == "missing") Assert.Contains("n'existe pas", error);
    }

    [Theory]
    [InlineData("{ \"version\": 1, \"rules\": [ { \"id\": \"demo\" } ] }", "Le fichier de règles des caches est invalide. « demo », name : texte requis, non vide.")]
    [InlineData(null, "Le fichier de règles des caches est invalide. « (fichier) », fichier : impossible de lire")]
    public void Broken_demo_rules_file_is_reported_and_no_rule_is_loaded(string? json, string expected)
    {
        using var tree = new TempTree();
        var demo = tree.Dir("lanvaria-demo-1");
        // A null row writes no caches.json, which produces the "impossible de lire" error.
        if (json is not null) File.WriteAllText(Path.Combine(demo, "caches.json"), json);

        var setup = new MachineCleaningBootstrap(new JournalRepository(new LanvariaDb(Path.Combine(tree.Root, "db"))), demo).Load();

        Assert.StartsWith(expected, setup.RulesError);
        Assert.Empty(setup.Rules);
        // Even with a broken file, the setup still counts as running on demo rules.
        Assert.True(setup.IsDemoRules);
    }
}
