/*
 * Checks the leftover-folder rules against the embedded rules file: matching folder names to
 * installed programs, system-folder and never-candidate exclusions, personal-data risk, rejection
 * of faulty rules files, acceptance of a demo folder, and the last check before a folder goes to
 * the Recycle Bin. Installed programs come from an in-memory registry with at most one uninstall
 * entry, plus a store source that lists no apps. Folders on disk come from TempTree or
 * LeftoverStage.
 */
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;
using Lanvaria.Core.Software;

namespace Lanvaria.Tests.Leftovers;

public class LeftoverRuleTests
{
    /// <summary>
    /// Loaded once and shared by every test, so an edit to the embedded rules file changes what
    /// these rows expect.
    /// </summary>
    private static readonly OrphanRules Shipped = OrphanRulesLoader.LoadEmbedded();

    private static InstalledSnapshot Installed(string? name, string? publisher)
    {
        var registry = new InMemoryRegistry();
        // One fixed subkey under the uninstall key; a null name or publisher leaves that value
        // unset, so Installed(null, null) gives an entry with neither value.
        var key = InstalledProgramsProvider.UninstallKey + @"\{5E1B6C41-0000-4000-8000-000000000001}";
        if (name is not null) registry.Set(Hive.LocalMachine64, key, "DisplayName", name);
        if (publisher is not null) registry.Set(Hive.LocalMachine64, key, "Publisher", publisher);
        return InstalledSnapshot.From(new InstalledProgramsProvider(registry), new AppxProvider(new LeftoverStage.NoStoreApps()));
    }

    /// <summary>
    /// Rows cover an exact name, an accented folder against an unaccented name, a publisher's first
    /// word, and three shipped aliases. They also cover an alias whose program is absent, a folder
    /// name that is only a prefix of the program name, and an unrelated folder.
    /// </summary>
    [Theory]
    [InlineData("Zephyr Notes", "Zephyr Notes", null, AssociationRule.ProgramName)]
    [InlineData("Élan", "Elan Studio 2", null, AssociationRule.ProgramName)]
    [InlineData("Acme", "Rocket Tool", "Acme Software, Inc.", AssociationRule.ProgramPublisher)]
    [InlineData("VideoLAN", "VLC media player", null, AssociationRule.Alias)]
    [InlineData("pip", "Python 3.12.4 (64-bit)", "Python Software Foundation", AssociationRule.Alias)]
    [InlineData("LGHUB", "Logitech G HUB", "Logitech", AssociationRule.Alias)]
    [InlineData("pip", "Zephyr Notes", null, AssociationRule.None)]
    [InlineData("Ab", "Abc Suite", null, AssociationRule.None)]
    [InlineData("OldTool", "Zephyr Notes", "Zephyr Labs", AssociationRule.None)]
    public void Folder_names_match_installed_programs_directly_or_through_the_shipped_aliases(
        string folder, string name, string? publisher, AssociationRule expected)
    {
        var match = new NameMatcher(Shipped).Find(folder, Installed(name, publisher));

        // A null match counts as None, so the None rows pass when Find returns nothing.
        Assert.Equal(expected, match?.Rule ?? AssociationRule.None);
    }

    [Fact]
    public void A_store_inventory_read_with_errors_leaves_the_installed_list_incomplete()
    {
        var appx = new AppxProvider(new UnreadableStore());

        // The registry is empty, so the store read's error alone decides whether the list is
        // complete.
        var installed = InstalledSnapshot.From(new InstalledProgramsProvider(new InMemoryRegistry()), appx);

        Assert.False(installed.Complete);
        // The store's error text is expected to reach the provider's warnings unchanged.
        Assert.Contains(appx.Warnings, w => w.Contains("Accès refusé"));
    }

    private sealed class UnreadableStore : IAppxSource
    {
        public IReadOnlyList<AppxPackageInfo> GetPackages() => [];

        /// <summary>
        /// No packages and a count of zero, but one error message: the read failed without
        /// throwing.
        /// </summary>
        public AppxReadResult Read() => new([], 0, ["Accès refusé"]);
    }

    /// <summary>
    /// The same name can be excluded in one location and not in another. The None rows expect the
    /// folder to stay a candidate where it is.
    /// </summary>
    [Theory]
    [InlineData("Microsoft", FolderLocations.RoamingAppData, AssociationRule.SystemFolder)]
    [InlineData("Microsoft", FolderLocations.LocalLowAppData, AssociationRule.SystemFolder)]
    [InlineData("Programs", FolderLocations.LocalAppData, AssociationRule.SystemFolder)]
    [InlineData("regid.1991-06.com.microsoft", FolderLocations.ProgramData, AssociationRule.SystemFolder)]
    [InlineData("Common Files", FolderLocations.ProgramFilesX86, AssociationRule.SystemFolder)]
    [InlineData("NVIDIA Corporation", FolderLocations.ProgramFiles, AssociationRule.NeverCandidate)]
    [InlineData("steam", FolderLocations.LocalAppData, AssociationRule.NeverCandidate)]
    [InlineData("Temp", FolderLocations.RoamingAppData, AssociationRule.None)]
    [InlineData("Packages", FolderLocations.ProgramData, AssociationRule.None)]
    public void System_folders_and_never_candidates_are_never_proposed_where_the_rules_say(
        string name, string location, AssociationRule expected)
    {
        var folder = new FolderInfo(Path.Combine(Path.GetTempPath(), name), 4096, new DateTime(2020, 1, 1), false, false, location, ["a.txt"]);

        // The folder's last write in 2020 is six years before the date passed here.
        var verdict = new OrphanDetector(Shipped).Explain(folder, Installed(null, null), new DateTime(2026, 1, 1));

        Assert.Equal(expected, verdict.Rule);
        // Any rule other than None must turn the folder into an exclusion.
        Assert.Equal(expected == AssociationRule.None ? FolderVerdict.Candidate : FolderVerdict.Excluded, verdict.Verdict);
    }

    /// <summary>
    /// A save file at the top or one level down, or a folder named like personal data, marks the
    /// candidate risky. A save two levels down, or a plain text file, leaves it at Decide.
    /// </summary>
    [Theory]
    [InlineData("Alpha", "saves/slot1.dat", true)]
    [InlineData("Beta", "world.sav", true)]
    [InlineData("Backups", "notes.txt", true)]
    [InlineData("Gamma", "a/b/deep.sav", false)]
    [InlineData("Delta", "notes.txt", false)]
    public async Task Personal_data_found_near_the_top_or_in_the_name_makes_the_candidate_risky(
        string name, string file, bool personal)
    {
        using var tree = new TempTree();
        var root = Path.Combine(tree.Root, "Roaming");
        var path = Path.Combine(root, name, file);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[100]);
        // One Roaming root and no running processes, so nothing is held back for being in use.
        var scanner = new LeftoverScanner([new LeftoverRoot(root, FolderLocations.RoamingAppData)], Shipped,
            () => new RunningProcesses([], 0));

        var scan = await scanner.ScanAsync(null, CancellationToken.None);
        // The snapshot names no program, so the one scanned folder must come back as exactly one
        // candidate.
        var candidate = Assert.Single(new OrphanDetector(Shipped).Analyze(scan.Folders, Installed(null, null), DateTime.UtcNow));

        Assert.Equal(personal ? RiskLevel.Risky : RiskLevel.Decide, candidate.Risk);
        Assert.Equal(personal, candidate.Warnings.Any(w => w.StartsWith("Peut contenir des données personnelles")));
    }

    /// <summary>
    /// A minimal rules file with all eight fields present and empty; each row below breaks one
    /// fragment of it.
    /// </summary>
    private const string Valid = """
        {"version":1,"systemFolders":[],"neverCandidates":[],"aliases":{},"personalDataNames":[],
         "personalDataMarkers":[],"personalDataFilePatterns":[],"modpackMarkers":[]}
        """;

    /// <summary>
    /// Errors name the field path with one-based indexes ("systemFolders[1]" is the first entry).
    /// Dropping "personalDataNames" with its comma names the missing field, and a top-level array
    /// instead of an object reports "json".
    /// </summary>
    [Theory]
    [InlineData("\"version\":1", "\"version\":2", "version")]
    [InlineData("\"systemFolders\":[]", "\"systemFolders\":[\"Foo\\\\Bar\"]", "systemFolders[1]")]
    [InlineData("\"systemFolders\":[]", "\"systemFolders\":[\"a*b\"]", "systemFolders[1]")]
    [InlineData("\"systemFolders\":[]", "\"systemFolders\":[{\"name\":\"X\",\"locations\":[\"Desktop\"]}]", "systemFolders[1].locations")]
    [InlineData("\"neverCandidates\":[]", "\"neverCandidates\":[\" \"]", "neverCandidates")]
    [InlineData("\"aliases\":{}", "\"aliases\":{\"Foo\":[]}", "aliases.Foo")]
    [InlineData("\"aliases\":{}", "\"aliases\":{\"Foo\":[\"A\"],\" foo \":[\"B\"]}", "aliases. foo ")]
    [InlineData("\"personalDataNames\":[],", "", "personalDataNames")]
    [InlineData("\"personalDataFilePatterns\":[]", "\"personalDataFilePatterns\":[\"saves/*.sav\"]", "personalDataFilePatterns")]
    [InlineData("{", "[", "json")]
    public void The_loader_refuses_a_faulty_rules_file_naming_the_field(string part, string replacement, string field)
    {
        // Parsing the unmodified text first shows that the exception comes from the replacement
        // alone.
        Assert.NotNull(OrphanRulesLoader.Parse(Valid));

        var error = Assert.Throws<RuleFormatException>(() => OrphanRulesLoader.Parse(Valid.Replace(part, replacement)));

        Assert.Equal(field, error.Field);
    }

    [Theory]
    [InlineData("", "attend un chemin absolu")]
    [InlineData("relative", "attend un chemin absolu")]
    [InlineData("{temp}", "n'est pas sous")]
    [InlineData(@"{temp}\other\lanvaria-demo-1", "n'est pas sous")]
    [InlineData(@"{local}\lanvaria-demo-1", "n'est pas sous")]
    [InlineData(@"{temp}\lanvaria-demo-1", "lien ou une jonction")]
    [InlineData(@"{temp}\LANVARIA-DEMO-2\tree", null)]
    public void Demo_leftovers_accepts_only_a_real_lanvaria_demo_folder_under_the_local_temp(string directory, string? error)
    {
        using var tree = new TempTree();
        var temp = Path.Combine(tree.Root, "Temp");
        Directory.CreateDirectory(Path.Combine(tree.Root, "elsewhere"));
        // On Linux, this Windows-form path is a single entry named with a backslash, as TempTree
        // lays folders out.
        var linked = temp + @"\lanvaria-demo-1";
        Directory.CreateDirectory(linked);
        // The "Local" link inside the demo folder leads out of it, so this folder must be refused
        // as a link or junction.
        Directory.CreateSymbolicLink(Path.Combine(linked, "Local"), Path.Combine(tree.Root, "elsewhere"));
        // The flag is written in capitals to show it is matched regardless of case; "{local}"
        // stands for the tree root, which is passed as the local folder.
        var args = new[] { "--page", "restes", "--DEMO-LEFTOVERS", directory.Replace("{temp}", temp).Replace("{local}", tree.Root) };

        var accepted = LeftoverDemo.TryCreate(LeftoverDemo.DirectoryFrom(args)!, tree.Root, out var demo, out var message);

        Assert.Equal(error is null, accepted);
        Assert.Equal(error is null, demo is not null);
        if (error is not null) Assert.Contains(error, message);
        // The flag without a value yields an empty string, while a missing flag yields null.
        Assert.Equal("", LeftoverDemo.DirectoryFrom(["--demo-leftovers"]));
        Assert.Null(LeftoverDemo.DirectoryFrom(["--page", "restes"]));
    }

    [Theory]
    [InlineData("Roaming/OldTool", null)]
    [InlineData("Roaming/OldTool/Cache", LeftoverDeletionCheck.NotDirect)]
    [InlineData("ProgramData/OldTool", LeftoverDeletionCheck.NotDirect)]
    [InlineData("Local/Microsoft", LeftoverDeletionCheck.SystemFolder)]
    [InlineData("Roaming/Gone", LeftoverDeletionCheck.Vanished)]
    [InlineData("Roaming/notes.txt", LeftoverDeletionCheck.NotDirectory)]
    [InlineData("Roaming/Linked", LeftoverDeletionCheck.BecameLink)]
    [InlineData("OldTool", LeftoverDeletionCheck.Invalid)]
    public void The_final_check_before_the_recycle_bin_lets_only_a_real_top_level_AppData_folder_go(string relative, string? refusal)
    {
        using var stage = new LeftoverStage();
        stage.Folder("Roaming", "OldTool/Cache");
        stage.Folder("ProgramData", "OldTool");
        stage.Folder("Local", "Microsoft");
        File.WriteAllText(Path.Combine(stage.Demo.Directory, "Roaming", "notes.txt"), "x");
        // "Linked" is a symbolic link to the Local folder, so it is refused as a link, not
        // accepted as a directory.
        Directory.CreateSymbolicLink(Path.Combine(stage.Demo.Directory, "Roaming", "Linked"), Path.Combine(stage.Demo.Directory, "Local"));
        // Only AppData roots are passed, so a folder under ProgramData is refused as not direct.
        var check = new LeftoverDeletionCheck(stage.Demo.AppDataRoots, Shipped);
        // Paths containing '/' are built under the demo directory. "OldTool" is passed as it is, a
        // relative path, and is refused as invalid.
        var path = relative.Contains('/') ? Path.Combine([stage.Demo.Directory, .. relative.Split('/')]) : relative;

        Assert.Equal(refusal, check.Refusal(path));
    }
}
