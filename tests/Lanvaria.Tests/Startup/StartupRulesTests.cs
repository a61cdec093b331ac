/*
 * Checks the startup rules from end to end. The shipped classifier sorts command lines into
 * categories and flags protected names found away from their trusted roots. Inline rules cover
 * whole-line patterns, folder substrings and argument-guarded entries. Trusted roots accept only
 * plain paths strictly below them. The reader marks entries whose executable is missing. Command
 * lines split into executable and arguments, and the loader rejects bad rule files by naming the
 * faulty field.
 */
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.Tests.Startup;

public class StartupRulesTests
{
    /// <summary>
    /// Built once from the embedded rules file and shared by every test in the class.
    /// </summary>
    private static readonly StartupClassifier Shipped = new(StartupRulesLoader.LoadEmbedded());

    [Theory]
    [InlineData("Steam", @"C:\Program Files (x86)\Steam\STEAM.EXE", "-silent", StartupCategory.Launcher, false)]
    [InlineData("Discord", @"C:\Users\a\AppData\Local\Discord\Update.exe", "--processStart Discord.exe", StartupCategory.Overlay, false)]
    [InlineData("LGHUB", @"C:\Program Files\LGHUB\system_tray\lghub_system_tray.exe", "--minimized", StartupCategory.Outil, false)]
    // The file of a protected target, or its entry name, away from its trusted roots.
    [InlineData("SecurityHealth", @"C:\Users\a\AppData\Roaming\SecurityHealthSystray.exe", "", StartupCategory.Inconnu, true)]
    [InlineData("Realtek", @"C:\Users\a\rt.exe", "", StartupCategory.Inconnu, true)]
    [InlineData("Helper", @"C:\Program Files\DemoVendor\helper.exe", "", StartupCategory.Inconnu, false)]
    [InlineData("Vide", null, null, StartupCategory.Inconnu, false)]
    public void Shipped_rules_classify_by_command_line(string name, string? token, string? args, StartupCategory category, bool suspicious)
    {
        // No shipped row ever sets DoNotDisable. An unknown entry that is not suspicious carries
        // the standard unknown reason.
        var c = Shipped.Classify(name, token, args);
        Assert.Equal((category, suspicious, false), (c.Category, c.SuspiciousName, c.DoNotDisable));
        if (category == StartupCategory.Inconnu && !suspicious) Assert.Equal(StartupClassifier.UnknownWhy, c.Why);
    }

    /// <summary>
    /// In the first pair, "=" matches only the exact line, so extra arguments miss. In the second,
    /// the backslashes bound the folder name, so "MyOverlay" does not match. In the last pair,
    /// rundll32 counts as protected only with its guarded arguments. Those same arguments from
    /// C:\Temp, outside {System32}, flag the entry as suspicious.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Tools\sync.exe", "/tray", "Exact")]          // "=" asks for the whole command line
    [InlineData(@"C:\Tools\sync.exe", "/tray /x", null)]
    [InlineData(@"D:\jeux\Overlay\ovl.exe", "", "Dossier")]      // edge backslashes stay in the substring
    [InlineData(@"D:\jeux\MyOverlay\ovl.exe", "", null)]
    [InlineData(@"C:\Windows\rundll32.exe", "other.dll,Run", null)] // a generic file guarded by its arguments only
    [InlineData(@"C:\Temp\rundll32.exe", "shell32.dll,Control_RunDLL", "suspect")]
    public void Whole_line_patterns_edge_backslashes_and_guarded_arguments(string token, string args, string? expected)
    {
        var rules = StartupRulesLoader.Parse("""
            { "version": 1,
              "doNotDisable": [ { "name": "Panneau", "files": ["rundll32.exe"], "args": ["shell32.dll,Control_RunDLL"],
                                  "roots": ["{System32}"], "reason": "Panneau de configuration." } ],
              "rules": [ { "name": "Exact", "category": "Outil", "patterns": ["= C:\\Tools\\sync.exe /tray"], "why": "Exact." },
                         { "name": "Dossier", "category": "Overlay", "patterns": ["\\Overlay\\"], "why": "Dossier." } ] }
            """);
        // The result is reduced to one string: "suspect" when flagged, null when unknown,
        // otherwise the matched rule's reason without its final period.
        var c = new StartupClassifier(rules).Classify("Entrée", token, args);
        Assert.Equal(expected, c.SuspiciousName ? "suspect" : c.Category == StartupCategory.Inconnu ? null : c.Why.TrimEnd('.'));
    }

    [Theory]
    [InlineData(@"C:\Windows\System32\DriverStore\FileRepository\rt.inf_amd64\RtkAudUService64.exe", true)]
    [InlineData(@"C:\Windows\System32\DriverStore\FileRepository", false)]                    // the root itself
    [InlineData(@"C:\Windows\System32\DriverStore\FileRepositoryX\RtkAudUService64.exe", false)]
    [InlineData(@"C:\Windows\System32\DriverStore\FileRepository\..\..\evil.exe", false)]
    [InlineData(@"C:\Windows\System32\DRIVER~1\FileRepository\rt\RtkAudUService64.exe", false)] // 8.3 alias
    [InlineData(@"\\srv\c$\Windows\System32\DriverStore\FileRepository\rt\a.exe", false)]
    public void Do_not_disable_roots_trust_only_plain_paths_strictly_below(string path, bool trusted)
    {
        // Only these two placeholders are mapped. {System32} has no entry here.
        var roots = new StartupTrustedRoots(new Dictionary<string, string?>
        {
            ["DriverStore"] = @"C:\Windows\System32\DriverStore\FileRepository",
            ["ProgramFiles"] = @"C:\Program Files",
        });
        // Trusted only strictly below the folder. The folder itself, a sibling sharing its prefix,
        // a path climbing out with "..", a short 8.3 alias and a UNC share are all refused.
        Assert.Equal(trusted, roots.Contains("{DriverStore}", path));
        // A bare {ProgramFiles} or a folder under {System32} is never a root.
        Assert.False(roots.Contains("{ProgramFiles}", path));
        Assert.False(StartupTrustedRoots.IsValidSpec(@"{System32}\DriverStore", out _));
    }

    [Fact]
    public void Entry_whose_executable_is_gone_is_listed_as_missing()
    {
        using var tree = new TempTree();
        // Both paths lie inside the tree, but only the first is registered as an executable, with
        // a publisher.
        string present = tree.PathOf(@"Vendor\app.exe"), gone = tree.PathOf(@"AncienOutil\outil.exe");
        var registry = new InMemoryRegistry();
        registry.Set(Hive.CurrentUser, StartupApproved.RunKey, "App", $"\"{present}\" --tray");
        registry.Set(Hive.CurrentUser, StartupApproved.RunKey, "AncienOutil", $"\"{gone}\" /tray");
        var files = new InMemoryStartupFiles(tree.PathOf("Startup"), tree.PathOf("Common"));
        files.AddExecutable(present, "Vendor SA");

        // No scheduled tasks. The two entries come from the current user's Run key.
        var entries = new StartupReader(registry, new InMemoryScheduledTasks(), files, Shipped).ReadAll().ToDictionary(e => e.Name);

        Assert.True(entries["App"].ExecutableExists);
        Assert.Equal("Vendor SA", entries["App"].Publisher);
        var old = entries["AncienOutil"];
        Assert.False(old.ExecutableExists);
        Assert.Equal(gone, old.ExecutablePath);
        Assert.Null(old.Publisher);
        // A missing executable still leaves the entry enabled and toggleable, and keeps its path.
        Assert.True(old.Enabled && old.CanToggle);
    }

    /// <summary>
    /// Rows cover a quoted path, an unquoted path with spaces, a name that only begins with ".exe",
    /// an unexpanded variable and a bare program name. The last four rows must fail: empty quotes,
    /// an unclosed quote, blank text and an embedded NUL.
    /// </summary>
    [Theory]
    [InlineData(@"""C:\Program Files\App\app.exe"" -min", @"C:\Program Files\App\app.exe", "-min")]
    [InlineData(@"C:\Program Files\App\app.exe -min --x", @"C:\Program Files\App\app.exe", "-min --x")]
    [InlineData(@"C:\Tools\run.exefile x", @"C:\Tools\run.exefile", "x")]
    [InlineData(@"%ProgramFiles%\App\app.exe", @"%ProgramFiles%\App\app.exe", "")]
    [InlineData(@"rundll32 shell32.dll,Control_RunDLL", "rundll32", "shell32.dll,Control_RunDLL")]
    [InlineData(@""""" -x", null, null)]
    [InlineData(@"""C:\App\app.exe -x", null, null)]
    [InlineData("   ", null, null)]
    [InlineData("a.exe\0b", null, null)]
    public void Command_line_splits_executable_and_arguments(string command, string? exe, string? args)
    {
        var ok = CommandLine.TryGetExecutableRaw(command, out var e, out var a);
        // On failure both outputs must be empty strings, not null.
        Assert.Equal((exe is not null, exe ?? "", args ?? ""), (ok, e, a));
    }

    /// <summary>
    /// Each row expects the field the loader blames, with 1-based indexes. Rows cover version 2,
    /// missing rules, cut-off JSON and the Indispensable or "1" categories. They also cover a
    /// "\ab\" pattern, a missing why, and a rule named "a" beside a doNotDisable entry named "A".
    /// The rest cover a file given as a full path, and {ProgramFiles} or a literal folder as a
    /// root.
    /// </summary>
    [Theory]
    [InlineData("""{ "version": 2, "doNotDisable": [], "rules": [] }""", "version")]
    [InlineData("""{ "version": 1, "doNotDisable": [] }""", "rules")]
    [InlineData("""{ "version": 1, "doNotDisable": [], "rules": [ """, "json")]
    [InlineData("""{ "version": 1, "doNotDisable": [], "rules": [ { "name": "A", "category": "Indispensable", "patterns": ["a.exe"], "why": "w" } ] }""", "rules[1].category")]
    [InlineData("""{ "version": 1, "doNotDisable": [], "rules": [ { "name": "A", "category": "1", "patterns": ["a.exe"], "why": "w" } ] }""", "rules[1].category")]
    [InlineData("""{ "version": 1, "doNotDisable": [], "rules": [ { "name": "A", "category": "Outil", "patterns": ["\\ab\\"], "why": "w" } ] }""", "rules[1].patterns")]
    [InlineData("""{ "version": 1, "doNotDisable": [], "rules": [ { "name": "A", "category": "Outil", "patterns": ["a.exe"] } ] }""", "rules[1].why")]
    [InlineData("""{ "version": 1, "doNotDisable": [ { "name": "A", "files": ["a.exe"], "roots": ["{System32}"], "reason": "r" } ], "rules": [ { "name": "a", "category": "Outil", "patterns": ["a.exe"], "why": "w" } ] }""", "rules[1].name")]
    [InlineData("""{ "version": 1, "doNotDisable": [ { "name": "A", "files": ["C:\\x\\a.exe"], "roots": ["{System32}"], "reason": "r" } ], "rules": [] }""", "doNotDisable[1].files")]
    [InlineData("""{ "version": 1, "doNotDisable": [ { "name": "A", "files": ["a.exe"], "roots": ["{ProgramFiles}"], "reason": "r" } ], "rules": [] }""", "doNotDisable[1].roots")]
    [InlineData("""{ "version": 1, "doNotDisable": [ { "name": "A", "files": ["a.exe"], "roots": ["C:\\Windows"], "reason": "r" } ], "rules": [] }""", "doNotDisable[1].roots")]
    public void Loader_refuses_a_weak_or_malformed_rule_naming_the_field(string json, string field)
        => Assert.Equal(field, Assert.Throws<RuleFormatException>(() => StartupRulesLoader.Parse(json)).Field);
}
