/*
 * Unit checks of game-page rules, each fed small literal input. The VDF parser is checked for
 * where its errors point and for its depth limit. Uninstall command lines are checked for how they
 * are split or refused against a system folder, and uninstall actions for how they are routed to a
 * URI or the apps settings page. The name filter, the dependency rules loader's field-level
 * errors, and the newest-write estimate for a folder are checked too.
 */
using System.Diagnostics;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Games;

namespace Lanvaria.Tests.Games;

public sealed class GameRulesTests
{
    [Theory]
    [InlineData("\"a\" \"b", "Chaîne entre guillemets non terminée", 1, 5)]
    [InlineData("\"a\"\n{\n \"b\" \"c\"\n", "Accolade fermante « } » manquante", 4, 1)]
    [InlineData("\"a\" \"b\"\n}", "Accolade fermante « } » sans accolade ouvrante", 2, 1)]
    [InlineData("{ \"a\" \"b\" }", "Accolade ouvrante « { » sans clé", 1, 1)]
    [InlineData("\"a\"\n{\n  \"k\"\n}", "Clé « k » sans valeur", 3, 3)]
    [InlineData("\"a\" \"b\"\n  \0", "Fichier binaire ou endommagé (octet nul)", 2, 3)]
    public void Vdf_parser_refuses_malformed_text_where_it_goes_wrong(string text, string message, int line, int column)
    {
        var error = Assert.Throws<VdfFormatException>(() => VdfParser.Parse(text));
        // Comparing one tuple shows the message, line and column together when any of them
        // differs.
        Assert.Equal((message, line, column), (error.Message, error.Line, error.Column));
    }

    [Fact]
    public void Vdf_parser_stops_past_the_nesting_limit()
    {
        // Each level adds a key that opens a brace, and all braces close at the end, so Nested(2)
        // is "k" { "k" { }}.
        string Nested(int depth) => string.Concat(Enumerable.Repeat("\"k\" { ", depth)) + new string('}', depth);

        // Exactly MaxDepth levels parse, and one level more throws.
        Assert.NotNull(VdfParser.Parse(Nested(VdfParser.MaxDepth)));
        Assert.Throws<VdfFormatException>(() => VdfParser.Parse(Nested(VdfParser.MaxDepth + 1)));
    }

    /// <summary>
    /// The first three are accepted: a quoted path with arguments, an unquoted path containing
    /// spaces that splits after .exe with trimmed arguments, and a bare msiexec resolved under the
    /// given system folder. The rest are refused, for example an unclosed quote, no space after the
    /// closing quote, a relative or .. path, a colon in the name, a non-.exe file, or a line break.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Games\\X\\unins000.exe\" /SILENT", "C:\\Games\\X\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\X\\un.exe /S ", "C:\\Program Files\\X\\un.exe", "/S")]
    [InlineData("msiexec /x{1234} ", "C:\\Windows\\System32\\msiexec.exe", "/x{1234}")]
    [InlineData("\"C:\\Games\\X\\unins000.exe /S", "", "")]
    [InlineData("\"C:\\Games\\X\\un.exe\"/S", "", "")]
    [InlineData("\"\" /S", "", "")]
    [InlineData("msiexec", "", "")]
    [InlineData("unins000.exe /S", "", "")]
    [InlineData("C:\\Games\\..\\Windows\\System32\\cmd.exe", "", "")]
    [InlineData("\"C:\\Games\\a:b.exe\"", "", "")]
    [InlineData("C:\\Games\\X\\readme.txt", "", "")]
    [InlineData("\"C:\\Games\\X\\un.exe\" /S\r\ndel C:\\", "", "")]
    public void Uninstall_command_is_split_or_refused(string raw, string exe, string args)
    {
        var parsed = UninstallCommand.TryParse(raw, @"C:\Windows", out var actualExe, out var actualArgs);

        // A refused command returns false and leaves both the executable and the arguments empty.
        Assert.Equal(exe.Length > 0, parsed);
        // The system folder is joined with the platform's separator.
        Assert.Equal(exe, actualExe.Replace('/', '\\'), ignoreCase: true);
        Assert.Equal(args, actualArgs);
        // Without a system folder every case is refused, including those that name no system path.
        Assert.False(UninstallCommand.TryParse(raw, null, out _, out _));
    }

    /// <summary>
    /// The first two URIs open as given. A known scheme with trailing text, an https link and an
    /// unknown kind all fall back to the settings URI with a reason, while the settings kind goes
    /// there without one.
    /// </summary>
    [Theory]
    [InlineData("uri", "uplay://uninstall/635", GameUninstallRoute.Uri, "uplay://uninstall/635", false)]
    [InlineData("uri", "com.epicgames.launcher://store/library", GameUninstallRoute.Uri, "com.epicgames.launcher://store/library", false)]
    [InlineData("uri", "steam://uninstall/1 --evil", GameUninstallRoute.Settings, GameUninstallLauncher.SettingsUri, true)]
    [InlineData("uri", "https://example.com/uninstall", GameUninstallRoute.Settings, GameUninstallLauncher.SettingsUri, true)]
    [InlineData("settings", "ms-settings:appsfeatures", GameUninstallRoute.Settings, GameUninstallLauncher.SettingsUri, false)]
    [InlineData("other", "x", GameUninstallRoute.Settings, GameUninstallLauncher.SettingsUri, true)]
    public void Uninstall_opens_only_known_uris_else_the_apps_settings(string kind, string target,
        GameUninstallRoute route, string opened, bool fallback)
    {
        var starter = new Starter();

        var outcome = new GameUninstallLauncher(starter).Launch(new UninstallAction(kind, target));

        // Started is true in every case, so even a fallback opens something.
        Assert.Equal((route, opened, fallback, true), (outcome.Route, outcome.Target, outcome.FallbackReason is not null, outcome.Started));
        // Exactly one process is started, and its target is the one the outcome reports.
        Assert.Equal([opened], starter.Started);
    }

    /// <summary>
    /// A launcher's own name or a runtime matches as a whole name, while longer titles that begin
    /// with it do not. A client name given as the key also matches, as does a blank name, but a
    /// GUID key does not.
    /// </summary>
    [Theory]
    [InlineData("Steam", null, true)]
    [InlineData("SteamWorld Dig 2", null, false)]
    [InlineData("Origin", null, true)]
    [InlineData("Assassin's Creed Origins", null, false)]
    [InlineData("Microsoft Visual C++ 2015 Redistributable (x64)", null, true)]
    [InlineData("EasyAntiCheat", null, true)]
    [InlineData("Hades", "Riot Client", true)]
    [InlineData("Hades", "{5A9E1D3C-0000-4B8E-9C1A-2D3E4F5A6B7C}", false)]
    [InlineData("  ", "Hades", true)]
    public void Not_a_game_names_are_filtered(string? name, string? key, bool notAGame)
    {
        Assert.Equal(notAGame, NotAGameNames.Matches(name, key));
    }

    /// <summary>
    /// Each bad document must throw with the field path of the first fault, and tools are indexed
    /// from 1. A tool with only a name, and one with both an ini pair and a tool path, are blamed
    /// on tools[1] as a whole. The second tool's name, which differs from the first only by case
    /// and spaces, is refused at tools[2].name.
    /// </summary>
    [Theory]
    [InlineData("{ \"version\": 1, ", "json")]
    [InlineData("[]", "json")]
    [InlineData("{ \"version\": 2, \"tools\": [] }", "version")]
    [InlineData("{ \"version\": 1 }", "tools")]
    [InlineData("{ \"version\": 1, \"tools\": {} }", "tools")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"iniFile\": \"%APPDATA%\\\\x.ini\", \"iniKey\": \"k\" } ] }", "tools[1].name")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"name\": \"A\" } ] }", "tools[1]")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"name\": \"A\", \"iniFile\": \"%APPDATA%\\\\x.ini\", \"iniKey\": \"k\", \"toolPath\": \"%APPDATA%\\\\x\" } ] }", "tools[1]")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"name\": \"A\", \"toolPath\": \"x\\\\y\", \"gameNameContains\": \"G\" } ] }", "tools[1].toolPath")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"name\": \"A\", \"toolPath\": \"%APPDATA%\\\\x\" } ] }", "tools[1].gameNameContains")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"name\": \"A\", \"iniFile\": \"%APPDATA%\\\\x.ini\", \"iniKey\": \"a=b\" } ] }", "tools[1].iniKey")]
    [InlineData("{ \"version\": 1, \"tools\": [ { \"name\": \"A\", \"toolPath\": \"%APPDATA%\\\\x\", \"gameNameContains\": \"G\" }, { \"name\": \" a \", \"toolPath\": \"%APPDATA%\\\\y\", \"gameNameContains\": \"H\" } ] }", "tools[2].name")]
    public void Dependency_rules_loader_refuses_bad_rules(string json, string field)
    {
        Assert.Equal(field, Assert.Throws<RuleFormatException>(() => DependencyRulesLoader.Parse(json)).Field);
    }

    [Fact]
    public async Task Last_write_estimate_is_the_newest_plausible_write_under_the_folder()
    {
        using var tree = new TempTree();
        var game = Path.Combine(tree.Root, "game");
        var today = DateTime.UtcNow.Date;
        // The three write times are 20 months ago, 8 months ago and 3 years ahead, so the future
        // one must be skipped.
        foreach (var (file, when) in new[] { ("bin/game.exe", today.AddMonths(-20)), ("save/slot1.sav", today.AddMonths(-8)), ("skew.log", today.AddYears(3)) })
        {
            var path = Path.Combine(game, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "x");
            File.SetLastWriteTimeUtc(path, when);
        }

        var estimate = await LastWriteEstimator.EstimateDetailedAsync(game, EstimateLimits.Default, default);
        // A limit of one entry stops the walk early, and the result says it was cut short.
        var cut = await LastWriteEstimator.EstimateDetailedAsync(game, new EstimateLimits(MaxEntries: 1), default);

        // The 8-month save is the newest write that is not in the future, and the full walk is not
        // truncated.
        Assert.Equal(new LastWriteEstimate(today.AddMonths(-8), false), estimate);
        Assert.True(cut.Truncated);
    }

    /// <summary>
    /// Records only the file name of each start, and reports every path as existing.
    /// </summary>
    private sealed class Starter : IProcessStarter
    {
        public List<string> Started { get; } = new();

        public void Start(ProcessStartInfo info) => Started.Add(info.FileName);

        public bool FileExists(string path) => true;
    }
}
