/*
 * Starts the WPF application and wires its parts together. Elevated helper runs are handed off
 * before anything else, and then crash handlers are installed. After that the French culture is
 * forced, demo sources are validated from the command-line arguments, and the dependency-injection
 * container is composed. The history database is migrated before the main window is resolved and
 * shown. Optional startup scans are queued at ApplicationIdle priority, and a database vacuum is
 * queued last at SystemIdle priority so it only runs when no scan or cleaning is busy.
 */
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Lanvaria.App.Elevation;
using Lanvaria.App.Services;
using Lanvaria.App.Theme;
using Lanvaria.App.ViewModels;
using Lanvaria.App.Views;
using Lanvaria.Core.Backup.KnownLocations;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Drives;
using Lanvaria.Core.Scan;
using Lanvaria.Core.Software;
using Lanvaria.Core.Storage;
using Wpf.Ui.Appearance;

namespace Lanvaria.App;

public partial class App : Application
{
    /// <summary>
    /// Command-line switches, matched case-insensitively against the whole argument; PageSwitch
    /// takes the page name from the argument that follows it.
    /// </summary>
    private const string ScanLeftoversOnStartSwitch = "--scan-leftovers-on-start";
    private const string ScanOnStartSwitch = "--scan-on-start";
    private const string ScanCachesOnStartSwitch = "--scan-caches-on-start";
    private const string PageSwitch = "--page";

    /// <summary>
    /// Set by WatchCleaningForLastResort once the container exists; until then the last-resort
    /// predicate reads null and reports that no cleaning is running.
    /// </summary>
    private CleaningSession? _cleaningForLastResort;

    protected override void OnStartup(StartupEventArgs e)
    {
        // When TryRun reports that it handled the arguments, the process exits with its code
        // before any crash handler, culture or service is set up.
        if (ElevatedEntryPoint.TryRun(e.Args, out var elevatedExitCode))
        {
            Shutdown(elevatedExitCode);
            return;
        }

        // Installed right after the elevated check so that failures during the rest of startup
        // already reach the crash log.
        var lastResort = InstallLastResortHandlers();

        // The culture is set both as the default for new threads and on the current thread, and
        // the Language metadata override makes WPF bindings format with it instead of their en-US
        // default.
        var culture = new CultureInfo("fr-FR");
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
        // Makes Windows code pages available to Encoding.GetEncoding, which .NET Core and later
        // leave out by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        LeftoverDemo? leftoverDemo = null;
        var leftoverDemoDirectory = LeftoverDemo.DirectoryFrom(e.Args);
        string? leftoverDemoError = null;
        // A demo directory that fails validation shows its error and exits with code 2, so the app
        // never runs with a half-built demo.
        if (leftoverDemoDirectory is not null
            && !LeftoverDemo.TryCreate(leftoverDemoDirectory, localAppData, out leftoverDemo, out leftoverDemoError))
        {
            MessageBox.Show(leftoverDemoError, "Lanvaria", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(2);
            return;
        }

        DemoFileScanSource? filesDemo = null;
        var filesDemoDirectory = DemoFileScanSource.DirectoryFrom(e.Args);
        // Same rule as the leftover demo: a rejected directory stops startup with code 2.
        if (filesDemoDirectory is not null && !DemoFileScanSource.TryCreate(filesDemoDirectory, out filesDemo, out var filesDemoError))
        {
            MessageBox.Show(filesDemoError, "Lanvaria", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown(2);
            return;
        }

        var startupDemo = StartupDemo.Requested(e.Args) ? new StartupDemo() : null;

        var demoRulesDirectory = MachineCleaningBootstrap.ValidatedDemoRules(e.Args, localAppData, out var demoRulesWarning);
        // Unlike the two demos above, a demo-rules warning is only shown and startup continues
        // with whatever directory ValidatedDemoRules returned.
        if (demoRulesWarning is not null)
        {
            MessageBox.Show(demoRulesWarning, "Lanvaria", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Built only after every demo input is checked, because the demos change which
        // implementations get registered.
        var services = BuildServices(demoRulesDirectory, leftoverDemo, filesDemo, startupDemo);
        base.OnStartup(e);

        // Migration runs before any view model reads history; a failure is recorded in
        // HistoryStatus instead of stopping startup.
        OpenHistory(services);
        WatchDiskScans(services.GetRequiredService<ScanSession>(), services.GetRequiredService<CleaningSession>());
        WatchCleaningForLastResort(lastResort, services.GetRequiredService<CleaningSession>());

        if (filesDemo is not null)
        {
            // Not awaited; the task runs alongside the window, and a fault is left to the
            // unobserved-task handler installed above.
            _ = filesDemo.StartAsync();
        }

        var window = services.GetRequiredService<MainWindow>();
        // A null start page leaves the window on its own default page.
        window.StartPage = StartPageFrom(e.Args);
        // The theme is applied before Show so the first frame is drawn with it.
        services.GetRequiredService<ThemeService>().Apply(window);
        BindScanKeys(window, services.GetRequiredService<ScanSession>());
        window.Show();

        // Each startup switch is independent, so all three can be queued together; ApplicationIdle
        // runs them after the window has finished its pending layout and rendering work.
        if (e.Args.Contains(ScanOnStartSwitch, StringComparer.OrdinalIgnoreCase))
        {
            window.Dispatcher.BeginInvoke(
                () => services.GetRequiredService<ScanSession>().StartAsync(),
                DispatcherPriority.ApplicationIdle);
        }

        if (e.Args.Contains(ScanCachesOnStartSwitch, StringComparer.OrdinalIgnoreCase))
        {
            window.Dispatcher.BeginInvoke(
                () => services.GetRequiredService<CleaningSession>().ScanCachesAsync(),
                DispatcherPriority.ApplicationIdle);
        }

        if (e.Args.Contains(ScanLeftoversOnStartSwitch, StringComparer.OrdinalIgnoreCase))
        {
            window.Dispatcher.BeginInvoke(
                () => services.GetRequiredService<LeftoversViewModel>().SearchAsync(),
                DispatcherPriority.ApplicationIdle);
        }

        // Scheduled last at SystemIdle, which is below ApplicationIdle, so any scan queued above
        // is dispatched first.
        ScheduleDatabaseMaintenance(services, window.Dispatcher);
    }

    private LastResortHandler InstallLastResortHandlers()
    {
        // The four arguments are a crash log capped by the 1024 * 1024 value, a warning box, a
        // shutdown posted through the dispatcher with exit code 1, and a check of whether a
        // cleaning is running.
        var handler = new LastResortHandler(
            new CrashLog(CrashLog.DefaultPath, 1024 * 1024),
            message => MessageBox.Show(message, "Lanvaria", MessageBoxButton.OK, MessageBoxImage.Warning),
            () => Dispatcher.BeginInvoke(() => Shutdown(1)),
            () => _cleaningForLastResort?.IsCleaning ?? false);

        // The handler's return value decides whether WPF treats the exception as handled and keeps
        // the app running.
        DispatcherUnhandledException += (_, e) => e.Handled = handler.OnDispatcherException(e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            handler.OnUnobservedTaskException(e.Exception);
            // Marking the exception observed stops the runtime from treating it as unhandled once
            // it has been logged.
            e.SetObserved();
        };
        // Domain-level exceptions cannot be marked handled, and ExceptionObject is passed on as a
        // plain object because it need not be an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => handler.OnDomainException(e.ExceptionObject);
        return handler;
    }

    /// <summary>
    /// Fires on every state change that leaves cleaning idle, not only on the transition, so
    /// NotifyIdle can run several times in a row.
    /// </summary>
    private void WatchCleaningForLastResort(LastResortHandler handler, CleaningSession cleaning)
    {
        _cleaningForLastResort = cleaning;
        cleaning.StateChanged += (_, _) =>
        {
            if (!cleaning.IsCleaning)
            {
                // Posting through the application dispatcher runs NotifyIdle on the UI thread,
                // whatever thread raised StateChanged.
                Dispatcher.BeginInvoke(handler.NotifyIdle);
            }
        };
    }

    private static Type? StartPageFrom(string[] args)
    {
        // Only the first --page counts, and it needs a following argument. For example, "--page
        // Réglages" is lowercased to "réglages" and yields SettingsPage, while a trailing "--page"
        // or an unknown name yields null.
        var index = Array.FindIndex(args, a => string.Equals(a, PageSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0 || index + 1 >= args.Length)
        {
            return null;
        }

        return args[index + 1].ToLowerInvariant() switch
        {
            "caches" => typeof(CachesPage),
            "restes" or "leftovers" => typeof(LeftoversPage),
            "historique" or "history" => typeof(HistoryPage),
            "explorateur" or "explorer" => typeof(ExplorerPage),
            "jeux" or "games" => typeof(GamesPage),
            "vm" or "vms" => typeof(VmsPage),
            "duplicates" or "doublons" => typeof(DuplicatesPage),
            "checkup" or "check-up" => typeof(CheckupPage),
            "demarrage" or "démarrage" or "startup" => typeof(StartupPage),
            "reglages" or "réglages" or "settings" => typeof(SettingsPage),
            _ => null,
        };
    }

    private static void WatchDiskScans(ScanSession scans, CleaningSession cleaning)
    {
        var last = scans.Results;
        var wasScanning = scans.IsScanning;
        scans.StateChanged += (_, _) =>
        {
            // A notification is sent when scanning goes from off to on, or when Results is
            // replaced by another object. For example, a start event notifies, a progress event
            // with the same Results does not, and completion with a new Results object notifies
            // again.
            if ((scans.IsScanning && !wasScanning) || !ReferenceEquals(last, scans.Results))
            {
                cleaning.NotifyDiskScan();
            }

            // The captured locals are updated after every event, so each comparison is against the
            // state seen at the previous event.
            wasScanning = scans.IsScanning;
            last = scans.Results;
        };
    }

    /// <summary>
    /// Returns the Downloads known folder resolved by RealPath, or null when the folder is unknown,
    /// cannot be resolved or throws.
    /// </summary>
    private static string? RealDownloads()
    {
        try
        {
            var path = KnownFolderPaths.TryGet(KnownFolderPaths.DownloadsId);
            return path is not null && RealPath.TryResolve(path, out var resolved) ? resolved : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static void ScheduleDatabaseMaintenance(IServiceProvider services, System.Windows.Threading.Dispatcher dispatcher)
    {
        // Without a usable history database there is nothing to vacuum, so nothing is scheduled.
        if (!services.GetRequiredService<HistoryStatus>().IsAvailable)
        {
            return;
        }

        var scans = services.GetRequiredService<ScanSession>();
        var cleaning = services.GetRequiredService<CleaningSession>();
        // The busy predicate lets DatabaseMaintenance re-check scans and cleaning on its own, and
        // it writes to the same crash log path as the last-resort handler.
        var maintenance = new DatabaseMaintenance(
            services.GetRequiredService<LanvariaDb>(),
            busy: () => scans.IsScanning || cleaning.IsCleaning,
            log: new CrashLog(CrashLog.DefaultPath, 1024 * 1024));

        dispatcher.BeginInvoke(() =>
        {
            // This check runs when the dispatcher reaches SystemIdle; if a scan or cleaning
            // started in the meantime, this launch skips the vacuum and nothing reschedules it.
            if (scans.IsScanning || cleaning.IsCleaning)
            {
                return;
            }

            // Runs on the thread pool so the vacuum does not block the UI thread; the task is not
            // awaited.
            _ = Task.Run(maintenance.TryVacuum);
        }, DispatcherPriority.SystemIdle);
    }

    /// <summary>
    /// Resolving LanvariaDb here creates the singleton. Only the exception message is kept, in
    /// HistoryStatus.Error.
    /// </summary>
    internal static void OpenHistory(IServiceProvider services)
    {
        var status = services.GetRequiredService<HistoryStatus>();
        try
        {
            services.GetRequiredService<LanvariaDb>().Migrate();
        }
        catch (Exception exception)
        {
            status.Error = exception.Message;
        }
    }

    private static void BindScanKeys(MainWindow window, ScanSession session)
    {
        // F5 refreshes a page that implements IPageShortcuts; on any other page it starts a disk
        // scan, whose task is discarded.
        window.InputBindings.Add(new KeyBinding(
            new RelayCommand(() =>
            {
                if (window.CurrentPage is IPageShortcuts page)
                {
                    page.Refresh();
                }
                else
                {
                    _ = session.StartAsync();
                }
            }),
            Key.F5, ModifierKeys.None));

        // Escape follows the same rule: the page cancels its own work, otherwise the disk scan is
        // cancelled.
        window.InputBindings.Add(new KeyBinding(
            new RelayCommand(() =>
            {
                if (window.CurrentPage is IPageShortcuts page)
                {
                    page.CancelWork();
                }
                else
                {
                    session.Cancel();
                }
            }),
            Key.Escape, ModifierKeys.None));
    }

    /// <summary>
    /// The analyses the global action runs, wave by wave: the disk scan first, then the caches,
    /// then the software leftovers, then the check-up, startup, games, virtual machines and file
    /// tabs together, and the duplicates last.
    /// </summary>
    internal static IReadOnlyList<IReadOnlyList<IPageAnalysis>> GlobalAnalysisSteps(IServiceProvider sp)
    {
        // The view models are resolved once here, so every step delegate points at the same
        // singletons the pages display.
        var caches = sp.GetRequiredService<CachesViewModel>();
        var leftovers = sp.GetRequiredService<LeftoversViewModel>();
        var checkup = sp.GetRequiredService<CheckupViewModel>();
        var startup = sp.GetRequiredService<StartupViewModel>();
        var games = sp.GetRequiredService<GamesViewModel>();
        var vms = sp.GetRequiredService<VmsViewModel>();
        // One DuplicatesViewModel serves two steps, so its file tabs finish in the fourth wave
        // before its duplicates search starts in the last wave.
        var files = sp.GetRequiredService<DuplicatesViewModel>();

        // Each PageAnalysis takes a title, a status text and the delegate to run. The
        // virtual-machine and file-tab delegates ignore their argument through the discard lambda.
        return new[]
        {
            new[] { GlobalAnalysis.ForDiskScan(sp.GetRequiredService<ScanSession>()) },
            new[] { new PageAnalysis("Caches", "Analyse des caches…", caches.AnalyzeForAllAsync) },
            new[] { new PageAnalysis("Restes de logiciels", "Recherche des restes de logiciels…", leftovers.AnalyzeForAllAsync) },
            new IPageAnalysis[]
            {
                new PageAnalysis("Check-up gamer", "Lancement du check-up gamer…", checkup.StartForAllAsync),
                new PageAnalysis("Démarrage", "Lecture des applis au démarrage…", startup.AnalyzeForAllAsync),
                new PageAnalysis("Jeux", "Lecture des jeux…", games.AnalyzeForAllAsync),
                new PageAnalysis("Machines virtuelles", "Recherche des machines virtuelles…", _ => vms.AnalyzeForAllAsync()),
                new PageAnalysis("Archives et vieux installeurs",
                    "Recherche des archives et des vieux installeurs…", _ => files.AnalyzeFileTabsForAllAsync()),
            },
            new[] { new PageAnalysis("Doublons", "Recherche des doublons…", files.AnalyzeDuplicatesForAllAsync) },
        };
    }

    internal static ServiceProvider BuildServices(
        string demoRulesDirectory, LeftoverDemo? leftoverDemo, DemoFileScanSource? filesDemo, StartupDemo? startupDemo,
        string? databasePath = null)
    {
        // Almost everything is a singleton, so the pages and the global analysis share one state
        // per service; only the pages are transient.
        var services = new ServiceCollection();
        services.AddSingleton<ThemeService>();
        // A null path falls back to LanvariaDb.DefaultPath.
        services.AddSingleton(_ => new LanvariaDb(databasePath ?? LanvariaDb.DefaultPath));
        services.AddSingleton<HistoryStatus>();
        services.AddSingleton<ScanRepository>();
        services.AddSingleton<SettingsRepository>();
        services.AddSingleton<IWmiQuery, WmiQuery>();
        services.AddSingleton(sp => new DriveInfoService(sp.GetRequiredService<IWmiQuery>()));
        services.AddSingleton<IDriveProvider, SystemDriveProvider>();
        services.AddSingleton<IScanRunner, CoordinatorScanRunner>();
        services.AddSingleton<IUiDispatcher, WpfUiDispatcher>();
        services.AddSingleton<IShellActions, ShellActions>();
        services.AddSingleton<ScanSession>();
        services.AddSingleton<JournalRepository>();
        services.AddSingleton<ICleaningBootstrap>(sp =>
            new MachineCleaningBootstrap(sp.GetRequiredService<JournalRepository>(), demoRulesDirectory));
        services.AddSingleton<IElevatedCleanRunner>(sp =>
            new LauncherElevatedCleanRunner(new ElevationLauncher(sp.GetRequiredService<JournalRepository>())));
        services.AddSingleton<IRecycleBinEmptier>(sp =>
            new ShellRecycleBinEmptier(new RecycleBinCleaner(new ShellRecycleBin(), sp.GetRequiredService<JournalRepository>())));
        services.AddSingleton<IProcessCloser>(_ => new ProcessCloser());

        // Rules that are missing or fail to load leave orphanRules null instead of stopping
        // startup.
        OrphanRules? orphanRules = null;
        try
        {
            orphanRules = OrphanRulesLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules"));
        }
        catch (Exception)
        {
        }

        // No rules gives no deletion check. Rules without a demo check the current user's folders.
        // Rules with a demo check only the demo's AppData roots.
        var leftoverCheck = orphanRules is null
            ? null
            : leftoverDemo is null
                ? LeftoverDeletionCheck.ForCurrentUser(orphanRules)
                : new LeftoverDeletionCheck(leftoverDemo.AppDataRoots, orphanRules);

        services.AddSingleton(sp => new CleaningSession(
            sp.GetRequiredService<ICleaningBootstrap>(),
            sp.GetRequiredService<IElevatedCleanRunner>(),
            sp.GetRequiredService<IRecycleBinEmptier>(),
            sp.GetRequiredService<IProcessCloser>(),
            sp.GetRequiredService<IUiDispatcher>(),
            leftoverCheck: leftoverCheck)
        {
            DownloadsFolder = filesDemo?.Downloads ?? RealDownloads(),
            InstallerMaxAgeDays = () => sp.GetRequiredService<SettingsRepository>().InstallerMaxAgeDays,
        });
        services.AddSingleton(sp => new CloseGuardViewModel(
            sp.GetRequiredService<CleaningSession>(), TimeSpan.FromSeconds(10)));
        services.AddSingleton<IConfirmDialogService, ConfirmDialogService>();
        services.AddSingleton<CachesViewModel>();
        services.AddSingleton<IHistoryStore, SqliteHistoryStore>();
        services.AddSingleton<ISaveFileService, SaveFileService>();
        services.AddSingleton<ICsvWriter, CsvExportWriter>();
        services.AddSingleton(sp => new HistoryViewModel(
            sp.GetRequiredService<IHistoryStore>(),
            sp.GetRequiredService<HistoryStatus>(),
            sp.GetRequiredService<ISaveFileService>(),
            sp.GetRequiredService<ICsvWriter>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<CleaningSession>()));

        services.AddSingleton<IGameLibraryService>(_ => GameLibraryService.ForCurrentMachine());
        services.AddSingleton<ILeftoverScanService>(sp => new MachineLeftoverScanService(
            leftoverDemo, sp.GetRequiredService<IGameLibraryService>(), orphanRules));
        services.AddSingleton<ILeftoverExclusions, SettingsLeftoverExclusions>();
        services.AddSingleton<LeftoversViewModel>(sp => new LeftoversViewModel(
            sp.GetRequiredService<ILeftoverScanService>(),
            sp.GetRequiredService<CleaningSession>(),
            sp.GetRequiredService<IConfirmDialogService>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<ILeftoverExclusions>(),
            sp.GetRequiredService<IUiDispatcher>()));
        services.AddSingleton<IProcessStarter, SystemProcessStarter>();
        services.AddSingleton<IGameUninstallLauncher>(sp =>
            new GameUninstallLauncher(sp.GetRequiredService<IProcessStarter>()));
        services.AddSingleton<IGameActionJournal>(sp => new JournalGameActionJournal(
            sp.GetRequiredService<JournalRepository>(), sp.GetRequiredService<HistoryStatus>()));
        services.AddSingleton<IGameUninstallDialogService, GameUninstallDialogService>();
        services.AddSingleton<GamesViewModel>(sp => new GamesViewModel(
            sp.GetRequiredService<IGameLibraryService>(),
            sp.GetRequiredService<IGameUninstallDialogService>(),
            sp.GetRequiredService<IGameUninstallLauncher>(),
            sp.GetRequiredService<IGameActionJournal>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<IUiDispatcher>(),
            dependencies: GamesViewModel.MachineDependencies,
            staleMonths: () => sp.GetRequiredService<SettingsRepository>().StaleGameMonths));

        // Each foreach iteration gets a fresh risk variable, so each factory keeps its own level.
        // With the loops below this gives seven recoverable sources: three cache levels, two
        // leftover levels, games and duplicates.
        foreach (var risk in new[] { RiskLevel.Safe, RiskLevel.Decide, RiskLevel.Risky })
        {
            services.AddSingleton<IRecoverableSource>(sp =>
                new CacheRecoverableSource(sp.GetRequiredService<CleaningSession>(), risk));
        }

        foreach (var risk in new[] { RiskLevel.Decide, RiskLevel.Risky })
        {
            services.AddSingleton<IRecoverableSource>(sp =>
                new LeftoverRecoverableSource(sp.GetRequiredService<LeftoversViewModel>(), risk));
        }

        services.AddSingleton<IRecoverableSource>(sp => new GameRecoverableSource(sp.GetRequiredService<GamesViewModel>()));
        services.AddSingleton<IRecoverableSource>(sp => new DuplicateRecoverableSource(sp.GetRequiredService<DuplicatesViewModel>()));

        // The global analysis receives the wave list and a check that reports whether a cleaning
        // is running.
        services.AddSingleton(sp => new GlobalAnalysis(
            GlobalAnalysisSteps(sp),
            () => sp.GetRequiredService<CleaningSession>().IsCleaning));

        services.AddSingleton(sp => new DashboardViewModel(
            sp.GetRequiredService<ScanSession>(),
            sp.GetRequiredService<ScanRepository>(),
            sp.GetServices<IRecoverableSource>(),
            sp.GetRequiredService<HistoryStatus>(),
            sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<GlobalAnalysis>()));

        services.AddSingleton<ExplorerViewModel>();
        services.AddSingleton(sp => new VmsViewModel(
            sp.GetRequiredService<ScanSession>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<IUiDispatcher>()));
        // The live scan by default; the demo source replaces it when one is given.
        services.AddSingleton<IFileScanSource>(sp => (IFileScanSource?)filesDemo ?? new SessionFileScanSource(sp.GetRequiredService<ScanSession>()));
        // The file scan source resolved here is the demo one when a files demo was given.
        services.AddSingleton(sp => new DuplicatesViewModel(
            sp.GetRequiredService<ScanSession>(),
            sp.GetRequiredService<CleaningSession>(),
            sp.GetRequiredService<IConfirmDialogService>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<IUiDispatcher>(),
            sp.GetRequiredService<IGameLibraryService>(),
            sp.GetRequiredService<IFileScanSource>()));

        services.AddSingleton<ISystemToolLauncher>(sp => new SystemToolLauncher(sp.GetRequiredService<IProcessStarter>()));
        services.AddSingleton<ICheckupRunner, MachineCheckupRunner>();
        services.AddSingleton(sp => new CheckupViewModel(
            sp.GetRequiredService<ICheckupRunner>(),
            sp.GetRequiredService<ISystemToolLauncher>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<IUiDispatcher>()));

        // The demo supplies its own startup reader, toggle and elevation services.
        if (startupDemo is not null)
        {
            // The demo's existing instances are registered as singletons as they are, rather than
            // built by the container.
            services.AddSingleton<IStartupReaderService>(startupDemo.ReaderService);
            services.AddSingleton<IStartupToggleService>(startupDemo.ToggleService);
            services.AddSingleton<IStartupElevation>(startupDemo.Elevation);

            // The demo never touches the real journal.
            services.AddSingleton<IStartupActionJournal, NullStartupActionJournal>();
        }
        else
        {
            services.AddSingleton<IStartupReaderService, MachineStartupReaderService>();
            services.AddSingleton<IStartupToggleService>(_ => StartupToggleService.ForThisMachine());
            // This launcher gets no journal repository, unlike the one behind the elevated clean
            // runner.
            services.AddSingleton<IStartupElevation>(_ => new LauncherStartupElevation(new ElevationLauncher(null)));

            // The real journal writer also receives HistoryStatus alongside the journal
            // repository.
            services.AddSingleton<IStartupActionJournal>(sp => new JournalStartupActionJournal(
                sp.GetRequiredService<JournalRepository>(), sp.GetRequiredService<HistoryStatus>()));
        }

        services.AddSingleton<IStartupConfirmService, StartupConfirmDialogService>();
        services.AddSingleton(sp => new StartupViewModel(
            sp.GetRequiredService<IStartupReaderService>(),
            sp.GetRequiredService<IStartupToggleService>(),
            sp.GetRequiredService<IStartupElevation>(),
            sp.GetRequiredService<IStartupConfirmService>(),
            sp.GetRequiredService<IStartupActionJournal>(),
            sp.GetRequiredService<ISystemToolLauncher>(),
            sp.GetRequiredService<IUiDispatcher>(),
            isDemo: startupDemo is not null));
        services.AddSingleton<IFolderPicker, WpfFolderPicker>();
        services.AddSingleton(sp => new SettingsViewModel(
            new RepositorySettingsStore(sp.GetRequiredService<SettingsRepository>()),
            sp.GetRequiredService<IFolderPicker>(),
            sp.GetRequiredService<IShellActions>(),
            sp.GetRequiredService<HistoryStatus>(),
            rulesDirectory: Path.Combine(AppContext.BaseDirectory, "rules")));

        // The window is a singleton while each page resolution creates a new page; the view models
        // behind the pages are singletons, so their state survives navigation.
        services.AddSingleton<MainWindow>();
        services.AddTransient<DashboardPage>();
        services.AddTransient<ExplorerPage>();
        services.AddTransient<CachesPage>();
        services.AddTransient<LeftoversPage>();
        services.AddTransient<GamesPage>();
        services.AddTransient<DuplicatesPage>();
        services.AddTransient<VmsPage>();
        services.AddTransient<CheckupPage>();
        services.AddTransient<StartupPage>();
        services.AddTransient<HistoryPage>();
        services.AddTransient<SettingsPage>();
        return services.BuildServiceProvider();
    }
}
