/*
 * Builds a whole games page the way the app joins it, from fixed inputs: launcher folders and
 * manifests in a temporary tree, an in-memory registry, path variables that point into the tree,
 * and a real database. It shows the page and checks the rows in size order, the stale badge, the
 * recoverable total and, on Windows, the dependency warnings. It then uninstalls one game and
 * checks the confirm dialog, the started URI, the row status and the journal entry.
 */
using System.Diagnostics;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;
using Lanvaria.Core.Games;
using Lanvaria.Core.Software;
using Lanvaria.Core.Storage;

namespace Lanvaria.Tests.Games;

public sealed class GamesJobTests
{
    /// <summary>
    /// Each key name below is appended to this prefix to make its Uninstall subkey.
    /// </summary>
    private const string Uninstall = InstalledProgramsProvider.UninstallKey + @"\";

    [Fact]
    public async Task Games_page_lists_flags_and_uninstalls_through_the_launcher()
    {
        using var tree = new TempTree();
        // Gives Z:\ names to the tree's folders, because the launcher code only takes folders of
        // that form.
        using var drive = new DriveLinks();
        var now = DateTime.UtcNow;
        string Write(string relative, string text)
        {
            var path = Path.Combine(tree.Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        // Steam: its folder and a second library from libraryfolders.vdf; GTA V has a manifest in
        // both, the redistributables are no game.
        Directory.CreateDirectory(Path.Combine(tree.Root, "Steam", "steamapps"));
        Directory.CreateDirectory(Path.Combine(tree.Root, "Library", "steamapps"));
        // These names, not the real tree paths, go into libraryfolders.vdf and the registry.
        var steam = drive.For(Path.Combine(tree.Root, "Steam"));
        var library = drive.For(Path.Combine(tree.Root, "Library"));
        // VDF strings escape backslashes, so each one is doubled.
        string Vdf(string path) => path.Replace(@"\", @"\\");
        Write("Steam/steamapps/libraryfolders.vdf",
            $"\"libraryfolders\"\n{{\n \"0\" {{ \"path\" \"{Vdf(steam)}\" }}\n \"1\" {{ \"path\" \"{Vdf(library)}\" }}\n}}\n");
        // Writes a manifest whose installdir is the game name and whose LastPlayed is Unix
        // seconds, or 0 when never played.
        string Acf(string id, string name, long size, DateTime? played) =>
            $"\"AppState\"\n{{\n \"appid\" \"{id}\"\n \"name\" \"{name}\"\n \"StateFlags\" \"4\"\n \"installdir\" \"{name}\"\n" +
            $" \"LastPlayed\" \"{(played is { } p ? new DateTimeOffset(p).ToUnixTimeSeconds() : 0)}\"\n \"SizeOnDisk\" \"{size}\"\n}}\n";
        // The same app id has a manifest in both libraries, at 95,000,000,000 and 1,000,000 bytes.
        // The expected row takes the larger one, and its journal path is the second library.
        Write("Library/steamapps/appmanifest_271590.acf", Acf("271590", "Grand Theft Auto V", 95_000_000_000, now.AddYears(-2)));
        Write("Steam/steamapps/appmanifest_271590.acf", Acf("271590", "Grand Theft Auto V", 1_000_000, now.AddYears(-2)));
        Write("Steam/steamapps/appmanifest_440.acf", Acf("440", "Team Fortress 2", 30_000_000_000, now.AddDays(-3)));
        // The redistributables manifest must produce no row.
        Write("Steam/steamapps/appmanifest_228980.acf", Acf("228980", "Steamworks Common Redistributables", 500_000_000, null));

        // Epic: a game and an engine, which is not one.
        var epic = Path.Combine(tree.Root, "Epic");
        Write("Epic/Sugar.item", """{ "AppName": "Sugar", "DisplayName": "Rocket League", "InstallLocation": "Z:\\Epic Games\\rocketleague", "InstallSize": 26000000000, "AppCategories": ["public", "games"] }""");
        // The entry whose only category is engines produces no row.
        Write("Epic/UE.item", """{ "AppName": "UE_5.3", "DisplayName": "Unreal Engine 5.3", "InstallLocation": "Z:\\Epic Games\\UE_5.3", "InstallSize": 50000000000, "AppCategories": ["engines"] }""");

        // Riot: a game and the Riot Client, with the installs file; size and uninstaller from its key.
        var riot = Path.Combine(tree.Root, "Riot", "Metadata");
        Write("Riot/Metadata/valorant.live/valorant.live.product_settings.yaml",
            "product_install_full_path: \"Z:/Riot Games/VALORANT/live\"\nproduct_install_root: \"Z:/Riot Games\"\n");
        // The client's own product settings produce no row, and only the game listed beside it
        // does.
        Write("Riot/Metadata/Riot Client/Riot Client.product_settings.yaml", "product_install_full_path: \"Z:/Riot Games/Riot Client\"\n");
        // Maps the game's install folder to the client executable.
        var riotInstalls = Write("Riot/RiotClientInstalls.json",
            """{ "associated_client": { "Z:/Riot Games/VALORANT/live/": "Z:/Riot Games/Riot Client/RiotClientServices.exe" } }""");

        // Registry: Steam's folder, Ubisoft's install, the Uninstall keys of the other launchers.
        var registry = new InMemoryRegistry();
        // The launcher's install folder is read from this value, so it must be the Z:\ name of the
        // tree folder.
        registry.Set(Hive.CurrentUser, @"Software\Valve\Steam", "SteamPath", steam);
        registry.Set(Hive.LocalMachine32, @"SOFTWARE\Ubisoft\Launcher\Installs\635", "InstallDir", @"Z:\Ubisoft\Rainbow Six Siege\");
        // Writes the four Uninstall values. EstimatedSize is in kilobytes, which is why the
        // expected sizes below are kb * 1024.
        void Program(Hive hive, string key, string name, string publisher, string uninstall, int kb)
        {
            registry.Set(hive, Uninstall + key, "DisplayName", name);
            registry.Set(hive, Uninstall + key, "Publisher", publisher);
            registry.Set(hive, Uninstall + key, "UninstallString", uninstall);
            registry.Set(hive, Uninstall + key, "EstimatedSize", kb);
        }
        Program(Hive.CurrentUser, "Riot Game valorant.live", "VALORANT", "Riot Games, Inc",
            "\"Z:\\Riot Games\\Riot Client\\RiotClientServices.exe\" --uninstall-product=valorant --uninstall-patchline=live", 30_000_000);
        Program(Hive.LocalMachine32, "Uplay Install 635", "Tom Clancy's Rainbow Six Siege", "Ubisoft",
            "\"Z:\\Ubisoft\\Ubisoft Game Launcher\\Uplay.exe\" uplay://uninstall/635", 60_000_000);
        Program(Hive.LocalMachine32, "World of Warcraft", "World of Warcraft", "Blizzard Entertainment",
            "\"Z:\\ProgramData\\Battle.net\\Agent\\Blizzard Uninstaller.exe\" --lang=frFR --uid=wow_frfr", 90_000_000);
        // The launcher's own Uninstall entry must produce no row, unlike the game entry above it
        // from the same publisher.
        Program(Hive.LocalMachine32, "Battle.net", "Battle.net", "Blizzard Entertainment",
            "\"Z:\\Battle.net\\Battle.net Uninstaller.exe\"", 500_000);
        Program(Hive.LocalMachine64, "Red Dead Redemption 2", "Red Dead Redemption 2", "Rockstar Games",
            "\"Z:\\Rockstar Games\\Launcher\\uninstall.exe\" -uninstall=rdr2", 120_000_000);
        Program(Hive.LocalMachine64, "Rockstar Games Launcher", "Rockstar Games Launcher", "Rockstar Games",
            "\"Z:\\Rockstar Games\\Launcher\\uninstall.exe\"", 800_000);

        // Tools of the shipped dependency rules: FiveM on this GTA V, BakkesMod beside Rocket League.
        var gta = library + @"\steamapps\common\Grand Theft Auto V";
        // The tool's ini points at this game's folder through its Z:\ library path, so the rule
        // can tie the tool to this game.
        Write("AppData/Local/FiveM/FiveM.app/CitizenFX.ini", "[Game]\nIVPath=" + gta + "\n");
        Directory.CreateDirectory(Path.Combine(tree.Root, "AppData", "Roaming", "bakkesmod", "bakkesmod"));
        // LOCALAPPDATA and APPDATA expand into the tree, so the rules' %…% paths look there.
        var expander = new PathExpander(new Dictionary<string, string>
        {
            ["LOCALAPPDATA"] = Path.Combine(tree.Root, "AppData", "Local"),
            ["APPDATA"] = Path.Combine(tree.Root, "AppData", "Roaming"),
        }, [], []);
        // Loads the rules copied into the test output's rules folder.
        var rules = DependencyRulesLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules"));

        // Joined as App.BuildServices does, with the launchers' folders and the registry as seams.
        var db = new LanvariaDb(Path.Combine(tree.Root, "lanvaria.db"));
        db.Migrate();
        // With 12 months, the game last played two years ago is stale, while the one played three
        // days ago is not.
        var settings = new SettingsRepository(db) { StaleGameMonths = 12 };
        // Each launcher detector is wrapped in a cache, and the Uninstall-key detector comes last
        // and is given those detectors.
        var service = new GameLibraryService(() =>
        {
            var programs = new InstalledProgramsProvider(registry);
            var launchers = new IGameDetector[]
            {
                new SteamDetector(registry), new EpicDetector(epic, Path.Combine(tree.Root, "none.dat")),
                new UbisoftDetector(registry, programs), new RockstarDetector(registry, programs),
                new BattleNetDetector(programs), new RiotDetector(programs, riot, riotInstalls),
            }.Select(d => (IGameDetector)new CachedGameDetector(d)).ToList();
            return new GameLibrary([.. launchers, new UninstallKeyGameDetector(programs, [], launchers)]);
        });
        var dialogs = new ConfirmingDialogs();
        var starter = new RecordingStarter();
        var vm = new GamesViewModel(service, dialogs, new GameUninstallLauncher(starter),
            new JournalGameActionJournal(new JournalRepository(db), new HistoryStatus()),
            new ShellActions(), new InlineDispatcher(),
            dependencies: cache => new DependencyGraph(rules, expander, cache),
            staleMonths: () => settings.StaleGameMonths);
        var recoverable = new GameRecoverableSource(vm);

        // Showing the page runs the detection and builds the rows.
        await vm.PageShownAsync();

        Assert.Null(vm.Error);
        // Rows are ordered by size, largest first. For example, 120,000,000 KB is 122,880,000,000
        // bytes, ahead of 95,000,000,000, which is ahead of 90,000,000 KB (92,160,000,000).
        // Likewise 30,000,000 KB (30,720,000,000) comes before 30,000,000,000.
        Assert.Equal(new (string, long)[]
        {
            ("Red Dead Redemption 2", 120_000_000L * 1024), ("Grand Theft Auto V", 95_000_000_000),
            ("World of Warcraft", 90_000_000L * 1024), ("Tom Clancy's Rainbow Six Siege", 60_000_000L * 1024),
            ("VALORANT", 30_000_000L * 1024), ("Team Fortress 2", 30_000_000_000), ("Rocket League", 26_000_000_000),
        }, vm.Rows.Select(r => (r.Name, r.Size)));
        var row = vm.Rows.Single(r => r.Name == "Grand Theft Auto V");
        Assert.Equal(["Non lancé depuis 12 mois"], row.Badges.Select(b => b.Label));
        Assert.All(vm.Rows.Where(r => r != row), r => Assert.False(r.IsStale));
        // Only the stale row counts toward the recoverable bytes, so the total equals its
        // 95,000,000,000.
        Assert.Equal(95_000_000_000, recoverable.Bytes);
        if (OperatingSystem.IsWindows())
        {
            // The rules' paths expand through drive-letter roots, which only Windows resolves.
            Assert.Equal(["FiveM utilise ce jeu : il ne fonctionnera plus une fois le jeu désinstallé."], row.Dependencies);
            Assert.Equal(["BakkesMod est installé pour ce jeu : il ne servira plus une fois le jeu désinstallé."],
                vm.Rows.Single(r => r.Name == "Rocket League").Dependencies);
        }

        // Runs the uninstall command. The dialog confirms it at once, and the starter records the
        // launch without running it.
        await row.UninstallCommand.ExecuteAsync(null);

        Assert.Equal("Steam va s'ouvrir et te demander confirmation.", dialogs.Shown!.WhatHappens);
        Assert.Equal(row.Dependencies, dialogs.Shown.Dependencies);
        var started = Assert.Single(starter.Started);
        // The launcher URI carries the app id and is opened through the shell.
        Assert.Equal(("steam://uninstall/271590", true), (started.FileName, started.UseShellExecute));
        Assert.Equal(GamesViewModel.LaunchedStatus, row.StatusText);
        // A single journal entry records the launcher being opened for the game's library folder
        // and size.
        var logged = Assert.Single(new JournalRepository(db).Query(null, null));
        Assert.Equal(("game-uninstall", JournalActions.LauncherOpened, true, gta, 95_000_000_000L),
            (logged.Kind, logged.Action, logged.Success, logged.Path, logged.SizeBytes));
    }

    /// <summary>
    /// Keeps the dialog it is shown and runs its confirm command before answering true.
    /// </summary>
    private sealed class ConfirmingDialogs : IGameUninstallDialogService
    {
        public GameUninstallConfirmViewModel? Shown { get; private set; }

        public Task<bool> ConfirmAsync(GameUninstallConfirmViewModel dialog)
        {
            Shown = dialog;
            dialog.ConfirmCommand.Execute(null);
            return Task.FromResult(true);
        }
    }

    private sealed class RecordingStarter : IProcessStarter
    {
        public List<ProcessStartInfo> Started { get; } = new();

        public void Start(ProcessStartInfo info) => Started.Add(info);

        /// <summary>
        /// Reports no file as existing, for any path.
        /// </summary>
        public bool FileExists(string path) => false;
    }
}
