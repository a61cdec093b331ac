using System.IO;
using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>
/// L'onglet Démarrage en démonstration : une salle d'outils fictive, des éléments
/// plausibles, et des boutons vrais — activer les fait bouger dans la liste.
///
/// <para>
/// Le lecteur est le <em>vrai</em> <see cref="StartupReader"/>, pas un simulacre.
/// C'est lui qui classe chaque élément avec les règles embarquées. La
/// démonstration ne fabrique pas ce résultat : elle l'obtient.
/// </para>
///
/// <para>
/// Les boutons activer/désactiver écrivent pour de vrai, dans la mémoire du
/// processus : un second passage relit le nouvel état.
/// </para>
/// </summary>
public sealed class StartupDemo
{
    /// <summary>L'argument de ligne de commande qui ouvre la démonstration ; sans lui, le vrai lecteur s'exécute.</summary>
    public const string Switch = "--demo-startup";

    /// <summary>
    /// Property initialisers run before the constructor body, so Registry, Files and Tasks already
    /// exist when Run seeds them.
    /// </summary>
    public InMemoryRegistry Registry { get; } = new();
    public InMemoryStartupFiles Files { get; } = new(UserFolder, CommonFolder);
    /// <summary>
    /// The task's command points at updater.exe, which is registered as an existing file further
    /// down.
    /// </summary>
    public InMemoryScheduledTasks Tasks { get; } = new([(@"\DemoVendor\Mise à jour au démarrage", "\"C:\\Program Files\\DemoVendor\\updater.exe\" /logon", true)]);

    public StartupDemo()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        Run(Hive.CurrentUser, "Steam", Path.Combine(programFilesX86, @"Steam\steam.exe"), "-silent", "Valve Corporation");
        Run(Hive.CurrentUser, "EpicGamesLauncher", Path.Combine(programFilesX86, @"Epic Games\Launcher\Portal\Binaries\Win64\EpicGamesLauncher.exe"), "-silent", "Epic Games, Inc.");
        Run(Hive.CurrentUser, "Discord", @"C:\Users\Demo\AppData\Local\Discord\Update.exe", @"--processStart Discord.exe", "Discord Inc.");

        Run(Hive.CurrentUser, "LGHUB", Path.Combine(programFiles, @"LGHUB\system_tray\lghub_system_tray.exe"), @"--minimized", "Logitech, Inc.");
        Run(Hive.CurrentUser, "SecurityHealth", @"C:\Users\Demo\AppData\Roaming\SecurityHealthSystray.exe", "", publisher: null);
        
        // Un élément qui pointe sur un outil disparu, le cas le plus fréquent une fois
        // le logiciel désinstallé.

        Run(Hive.CurrentUser, "AncienOutil", Path.Combine(programFiles, @"AncienOutil\outil.exe"), "/tray", publisher: null, exists: false);

        Run(Hive.LocalMachine64, "DemoVendor Helper", Path.Combine(programFiles, @"DemoVendor\helper.exe"), "--background", "DemoVendor");

        // Un élément désactivé, pour que l'interrupteur ait deux positions à montrer.

        Registry.Set(Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "EpicGamesLauncher", StartupApproved.Build(false, new DateTime(2026, 11, 1, 9, 0, 0, DateTimeKind.Utc)));

        // The shortcut targets the exact path added on the next line, so it resolves to a file
        // with a publisher.
        Files.AddShortcut(UserFolder, "OBS Studio.lnk", Path.Combine(programFiles, @"obs-studio\bin\64bit\obs64.exe"), @"--startreplaybuffer --minimize-to-tray");
        Files.AddExecutable(Path.Combine(programFiles, @"obs-studio\bin\64bit\obs64.exe"), "OBS Project");
        Files.AddExecutable(@"C:\Program Files\DemoVendor\updater.exe", "DemoVendor");
        
        // Built after seeding, over the same instances. Reads therefore see the seeded entries and
        // any later toggle.
        Reader = new StartupReader(Registry, Tasks, Files, new StartupClassifier(StartupRulesLoader.LoadEmbedded()));
        Toggler = new StartupToggler(Registry, Registry, Files);
        Elevation = new DemoStartupElevation(Registry, Files);
        ReaderService = new StartupReaderService(Reader);
        // The factory returns the same Toggler every time, so all toggles hit one shared in-memory
        // state.
        ToggleService = new StartupToggleService(() => Toggler);
    }

    private const string UserFolder = @"C:\Users\Demo\AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup";
    private const string CommonFolder = @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\StartUp";

    /// <summary>L'argument est-il la demande d'ouvrir la démonstration ?</summary>
    public static bool Requested(string[] args) => args.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));

    /// <summary>Le lecteur en démonstration — le vrai, alimenté par les tiroirs fictifs.</summary>
    public StartupReader Reader { get; }
    public StartupToggler Toggler { get; }
    public DemoStartupElevation Elevation { get; } 
    public IStartupReaderService ReaderService { get; }
    public IStartupToggleService ToggleService { get; }
    
    /// <summary>
    /// Inscrit l'élément dans la clé Run de la ruche, et, si l'exécutable désigné
    /// existe, l'ajoute aux tiroirs avec son éditeur.
    /// </summary>
    private void Run(Hive hive, string name, string exe, string args, string? publisher, bool exists = true)
    {
        // The exe is quoted so paths with spaces stay one token. For example, Steam becomes
        // "…\steam.exe" -silent. With empty args there is no trailing space.
        Registry.Set(hive, @"Software\Microsoft\Windows\CurrentVersion\Run", name, args.Length > 0 ? $"\"{exe}\" {args}" : $"\"{exe}\"");
        if (exists)
        {
            Files.AddExecutable(exe, publisher); 
        }
    }
}
