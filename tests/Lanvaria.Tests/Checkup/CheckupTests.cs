/*
 * Runs CheckupService over in-memory fakes for the registry, WMI, nvidia-smi, pending updates and
 * process starting. The page test builds one machine whose values each steer a card to a known
 * state, then checks every card through CheckupViewModel along with copying and opening settings.
 * The theories check the RAM and ReBAR rules on their own, a blocked and a failing source, and the
 * tool launcher's list.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Checkup;
using Lanvaria.Core.Common;

namespace Lanvaria.Tests.Checkup;

public class CheckupTests
{
    /// <summary>
    /// The same card name goes into WMI's video controller row and into the nvidia-smi output, and
    /// it reappears in the gpu-driver status.
    /// </summary>
    private const string Nvidia = "NVIDIA GeForce RTX 4070";

    [Fact]
    public async Task Checkup_page_shows_a_card_per_check_of_the_machine()
    {
        var registry = new InMemoryRegistry();
        // Each registry value maps to one expected card below: HwSchMode 2 gives hags Ok,
        // AutoGameModeEnabled 0 gives game-mode Conseil, and HistoricalCaptureEnabled 1 gives
        // xbox-capture Conseil.
        registry.Set(Hive.LocalMachine64, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2);
        registry.Set(Hive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 0);
        registry.Set(Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled", 1);
        // The expected microcode status reads this value as 0x11F, which is below 0x12B, hence
        // Attention for this Intel processor.
        registry.Set(Hive.LocalMachine64, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "Update Revision", new byte[] { 0, 0, 0, 0, 0x1F, 0x01, 0, 0 });
        // Dates are relative to today, so the driver is 30 days old and stays Ok, while the BIOS
        // is three years old, past the two years its status names.
        var driverDay = DateTime.UtcNow.Date.AddDays(-30);
        var biosDay = DateTime.UtcNow.Date.AddYears(-3);
        // Both sticks run at 2133 against a rated 3200, so ram-xmp names the first stick, and the
        // ASUSTeK board brings Ai Tweaker into its fix. The power plan, Device Guard and the two
        // device codes 43 and 45 each give one card.
        var wmi = new MachineWmi
        {
            ["Win32_PhysicalMemory"] = [Row(("PartNumber", "CMK32GX4M2E3200C16"), ("ConfiguredClockSpeed", 2133u), ("Speed", 3200u)),
                                        Row(("PartNumber", "CMK32GX4M2E3200C16"), ("ConfiguredClockSpeed", 2133u), ("Speed", 3200u))],
            ["Win32_BaseBoard"] = [Row(("Manufacturer", "ASUSTeK COMPUTER INC."))],
            ["Win32_Processor"] = [Row(("Name", "13th Gen Intel(R) Core(TM) i9-13900K"))],
            ["Win32_VideoController"] = [Row(("Name", Nvidia), ("AdapterCompatibility", "NVIDIA"), ("DriverVersion", "32.0.15.6590"),
                                             ("DriverDate", driverDay.ToString("yyyyMMdd") + "000000.000000-000"))],
            ["Win32_PowerPlan"] = [Row(("ElementName", "Économie d'énergie"), ("InstanceID", @"Microsoft:PowerPlan\{a1841308-3334-4938-b9c6-58c1a4fe6a1a}"))],
            ["Win32_DeviceGuard"] = [Row(("VirtualizationBasedSecurityStatus", 2u), ("SecurityServicesRunning", new uint[] { 1, 2 }))],
            ["Win32_BIOS"] = [Row(("Manufacturer", "American Megatrends Inc."), ("SMBIOSBIOSVersion", "1801"), ("ReleaseDate", biosDay))],
            ["Win32_PnPEntity"] = [Row(("Name", "Manette Xbox"), ("ConfigManagerErrorCode", 43u)), Row(("Name", "Casque USB"), ("ConfigManagerErrorCode", 45u))],
        };
        // A BAR1 window of 16384 MiB over 12282 MiB of VRAM is the case reported as Resizable BAR
        // on.
        var smi = new NvidiaSmi(Smi(Nvidia, 12282, 16384));
        // As MachineCheckupRunner builds it, with nvidia-smi taken as installed.
        var service = new CheckupService(registry, wmi, smi, new Updates("KB5044284", "NVIDIA - Display"),
            new CheckupOptions { FileExists = p => p.EndsWith("nvidia-smi.exe", StringComparison.OrdinalIgnoreCase) });
        var starter = new RecordingStarter();
        var shell = new ShellLog();
        // ServiceRunner moves the run onto the thread pool and SerialDispatcher runs each post at
        // once, so results reach the view model from another thread but one at a time.
        var vm = new CheckupViewModel(new ServiceRunner(service), new SystemToolLauncher(starter), shell, new SerialDispatcher());

        await vm.PageShownAsync();

        Assert.Equal(["Mémoire", "Carte graphique", "Windows", "Processeur / BIOS", "Périphériques"], vm.Groups.Select(g => g.Name));
        var cards = vm.Groups.SelectMany(g => g.Cards).ToDictionary(c => c.Id);
        // nvidia-smi lives in the Windows system folder: elsewhere the locator finds no such path.
        var rebar = OperatingSystem.IsWindows()
            ? (CardState.Ok, "Resizable BAR activé (fenêtre de 16384 MiB pour 12282 MiB de VRAM)")
            : (CardState.Inconnu, "Carte NVIDIA non détectée (nvidia-smi introuvable)");
        var expected = new Dictionary<string, (CardState, string)>
        {
            ["ram-xmp"] = (CardState.Attention, "XMP/EXPO probablement désactivé (ou vitesse limitée par ta carte mère ou ton processeur) : 2133 MHz au lieu de 3200 MHz (barrette 1)"),
            ["rebar"] = rebar,
            ["hags"] = (CardState.Ok, "Activée"),
            ["gpu-driver"] = (CardState.Ok, $"{Nvidia}, pilote 32.0.15.6590 du {driverDay:dd/MM/yyyy}"),
            ["game-mode"] = (CardState.Conseil, "Désactivé"),
            ["xbox-capture"] = (CardState.Conseil, "Enregistrement en arrière-plan activé"),
            ["power-plan"] = (CardState.Attention, "Plan « Économie d'énergie » actif"),
            ["vbs-memory-integrity"] = (CardState.Conseil, "Intégrité de la mémoire activée"),
            ["windows-updates"] = (CardState.Conseil, "2 mises à jour en attente"),
            ["microcode-intel"] = (CardState.Attention, "Microcode 0x11F, antérieur à 0x12B"),
            ["bios-version"] = (CardState.Conseil, $"BIOS American Megatrends Inc. 1801 du {biosDay:dd/MM/yyyy} (plus de deux ans)"),
            ["device-error-1"] = (CardState.Attention, "Code 43"),
            ["device-error-2"] = (CardState.Conseil, "Code 45"),
        };
        // Both sides are ordered by id, so the comparison covers every card, with none missing or
        // extra, whatever order they came in.
        Assert.Equal(expected.OrderBy(e => e.Key), cards.Select(c => KeyValuePair.Create(c.Key, (c.Value.State, c.Value.Status))).OrderBy(e => e.Key));
        Assert.Equal("Manette Xbox", cards["device-error-1"].Title);
        Assert.Contains("Ai Tweaker", cards["ram-xmp"].HowToFix);
        // nvidia-smi runs once with -q where it is found, and not at all otherwise.
        string[] smiCalls = OperatingSystem.IsWindows() ? ["-q"] : [];
        Assert.Equal(smiCalls, smi.Calls);
        // The four Attention cards are ram-xmp, power-plan, microcode-intel and device-error-1.
        Assert.Equal(4, vm.AttentionCount);

        cards["game-mode"].CopyCommand.Execute(null);
        // The copied text is the title, then the state with its status, then the fix, joined by
        // CRLF.
        Assert.Equal(["Mode Jeu de Windows\r\nÉtat : Conseil, Désactivé\r\nComment corriger : Paramètres → Jeux → Mode Jeu → active le Mode Jeu."], shell.Copied);
        cards["power-plan"].OpenSettingsCommand.Execute(null);
        var opened = Assert.Single(starter.Started);
        // Settings pages open through shell execution of an ms-settings URI; ram-xmp has no page
        // to open.
        Assert.Equal(("ms-settings:powersleep", true), (opened.FileName, opened.UseShellExecute));
        Assert.False(cards["ram-xmp"].HasSettingsTarget);
    }

    /// <summary>
    /// The rated speed comes from the part number (F4-3600... and KF436... both give 3600), or from
    /// the SPD value when the part number is empty. A lower speed is Attention on an ASUSTeK or MSI
    /// board but Conseil on a Dell one. 1800, half of 3600, with no board is Inconnu, with a status
    /// that speaks of MHz and MT/s.
    /// </summary>
    [Theory]
    [InlineData("F4-3600C16-8GVKC", 3600, null, "ASUSTeK COMPUTER INC.", CheckState.Ok, "Mémoire à 3600 MHz, annoncée 3600 MHz")]
    [InlineData("F4-3600C16-8GVKC", 2133, null, "ASUSTeK COMPUTER INC.", CheckState.Attention, ": 2133 MHz au lieu de 3600 MHz")]
    [InlineData("KF436C17BB/8", 2666, null, "Dell Inc.", CheckState.Conseil, ": 2666 MHz au lieu de 3600 MHz")]
    [InlineData("", 2400, 3200, "Micro-Star International Co., Ltd.", CheckState.Attention, ": 2400 MHz au lieu de 3200 MHz")]
    [InlineData("F4-3600C16-8GVKC", 1800, null, null, CheckState.Inconnu, "MHz et en MT/s")]
    public void Ram_speed_is_judged_against_the_rated_speed(string part, int configured, int? spd, string? board, CheckState state, string status)
    {
        var r = RamCheck.Evaluate(part, configured, spd, board);
        Assert.Equal(state, r.State);
        Assert.Contains(status, r.Status);
    }

    /// <summary>
    /// BAR1 equal to VRAM means on. 256 MiB means off on an RTX card, but unsupported and Ok on a
    /// GTX 1080. A window between the two, or no VRAM total, cannot be judged.
    /// </summary>
    [Theory]
    [InlineData("NVIDIA GeForce RTX 3070", 8192, 8192, CheckState.Ok, "Resizable BAR activé")]
    [InlineData("NVIDIA GeForce RTX 3070", 8192, 256, CheckState.Conseil, "Resizable BAR désactivé")]
    [InlineData("NVIDIA GeForce GTX 1080", 8192, 256, CheckState.Ok, "non pris en charge")]
    [InlineData("NVIDIA GeForce RTX 3070", 8192, 4096, CheckState.Inconnu, "état de Resizable BAR indéterminé")]
    [InlineData("NVIDIA GeForce RTX 3070", 0, 256, CheckState.Inconnu, "introuvable")]
    public void Rebar_is_read_from_the_vram_and_bar1_totals(string card, int vram, int bar1, CheckState state, string status)
    {
        var r = RebarCheck.Evaluate(Smi(card, vram, bar1));
        Assert.Equal(state, r.State);
        Assert.Contains(status, r.Status);
    }

    [Fact]
    public async Task Slow_or_failing_sources_give_unknown_cards_and_the_others_still_answer()
    {
        // The BIOS query waits on this gate until it is released or ten seconds pass, well past
        // the 300 ms per-check timeout.
        using var release = new ManualResetEventSlim();
        var wmi = new MachineWmi
        {
            Blocking = ("Win32_BIOS", release),
            Failing = ("Win32_PowerPlan", new COMException("RPC indisponible")),
        };
        // Empty nvidia-smi output and an updates search that throws complete the set of sources
        // that cannot answer.
        var service = new CheckupService(new InMemoryRegistry(), wmi, new NvidiaSmi(""), new Updates(new InvalidOperationException("service arrêté")),
            new CheckupOptions { PerCheckTimeout = TimeSpan.FromMilliseconds(300) });

        var results = (await service.RunAllAsync(CancellationToken.None)).ToDictionary(r => r.Id);
        // The gate is released only after the results are in, which frees the blocked BIOS query.
        release.Set();

        Assert.Equal((CheckState.Inconnu, "Impossible à vérifier : ce contrôle a pris trop de temps"), (results["bios-version"].State, results["bios-version"].Status));
        Assert.Equal((CheckState.Inconnu, "Impossible à vérifier : WMI n'a pas répondu"), (results["power-plan"].State, results["power-plan"].Status));
        Assert.Equal((CheckState.Inconnu, "Impossible à vérifier : Windows Update n'a pas répondu"), (results["windows-updates"].State, results["windows-updates"].Status));
        // An empty registry still gives a real answer for game mode: Ok, "Activé".
        Assert.Equal((CheckState.Ok, "Activé"), (results["game-mode"].State, results["game-mode"].Status));
        // Each check in Order, plus devices, returns a result even while one query is still
        // blocked.
        Assert.Equal(CheckupService.Order.Append("devices").Order(), results.Keys.Order());
    }

    /// <summary>
    /// Only the bare name devmgmt.msc opens. A shell, an ms-settings URI with a trailing &amp;calc,
    /// the same scheme in capitals, a full path to an .msc, an empty string and null are all
    /// refused without starting a process.
    /// </summary>
    [Theory]
    [InlineData("devmgmt.msc", true)]
    [InlineData("cmd.exe", false)]
    [InlineData("ms-settings:gaming-gamemode&calc", false)]
    [InlineData("MS-SETTINGS:WINDOWSUPDATE", false)]
    [InlineData(@"C:\Windows\System32\taskschd.msc", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Tool_launcher_opens_only_what_is_on_its_list(string? target, bool allowed)
    {
        var starter = new RecordingStarter();
        var outcome = new SystemToolLauncher(starter, @"C:\Windows\System32").Open(target!);
        Assert.Equal((allowed, allowed ? null : SystemToolLauncher.Refused), (outcome.Started, outcome.Error));
        Assert.Equal(allowed ? 1 : 0, starter.Started.Count);
    }

    /// <summary>
    /// Rows are keyed by property name, ignoring case.
    /// </summary>
    private static Dictionary<string, object?> Row(params (string Key, object? Value)[] values)
        => values.ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);

    /// <summary>The part of <c>nvidia-smi -q</c> that the ReBAR check reads.</summary>
    private static string Smi(string card, int vram, int bar1) => $"""
        ==============NVSMI LOG==============

        Attached GPUs                             : 1
        GPU 00000000:01:00.0
            Product Name                          : {card}
            FB Memory Usage
                Total                             : {vram} MiB
                Used                              : 1024 MiB
            BAR1 Memory Usage
                Total                             : {bar1} MiB
                Used                              : 8 MiB
        """;

    /// <summary>WMI answering per class with the rows given, empty for the others.</summary>
    private sealed class MachineWmi : Dictionary<string, Dictionary<string, object?>[]>, IWmiQuery
    {
        public (string Class, ManualResetEventSlim Gate)? Blocking { get; init; }
        public (string Class, Exception Error)? Failing { get; init; }

        public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql)
        {
            // Blocking waits up to ten seconds on its gate and Failing throws its error, each only
            // for queries that name its class.
            if (Blocking is { } b && wql.Contains(b.Class)) b.Gate.Wait(TimeSpan.FromSeconds(10));
            if (Failing is { } f && wql.Contains(f.Class)) throw f.Error;
            // A class answers when its name follows a space in the WQL; any class not listed gives
            // no rows.
            return this.FirstOrDefault(kv => wql.Contains(" " + kv.Key)).Value ?? [];
        }
    }

    private sealed class NvidiaSmi(string output) : IProcessRunner
    {
        public List<string> Calls { get; } = [];

        public Task<ProcessResult> RunAsync(string exe, string args, TimeSpan timeout, CancellationToken ct)
        {
            lock (Calls) Calls.Add(args);
            return Task.FromResult(new ProcessResult(0, output, ProcessStatus.Completed));
        }
    }

    private sealed class Updates : IPendingUpdates
    {
        private readonly Func<IReadOnlyList<string>> _search;
        public Updates(params string[] titles) => _search = () => titles;
        public Updates(Exception error) => _search = () => throw error;
        /// <summary>
        /// The error is thrown as SearchAsync is called, not returned as a faulted task.
        /// </summary>
        public Task<IReadOnlyList<string>> SearchAsync(TimeSpan timeout, CancellationToken ct) => Task.FromResult(_search());
    }

    private sealed class ServiceRunner(CheckupService service) : ICheckupRunner
    {
        public Task<IReadOnlyList<CheckResult>> RunAllAsync(CancellationToken ct, IProgress<CheckResult>? progress = null)
            => Task.Run(() => service.RunAllAsync(ct, progress), ct);
    }

    /// <summary>Runs posted actions one at a time, as the UI thread does.</summary>
    private sealed class SerialDispatcher : IUiDispatcher
    {
        /// <summary>
        /// The lock keeps posted actions from overlapping even when they come from several threads.
        /// </summary>
        public void Post(Action action) { lock (this) action(); }
    }

    private sealed class RecordingStarter : IProcessStarter
    {
        public List<ProcessStartInfo> Started { get; } = [];
        public void Start(ProcessStartInfo info) => Started.Add(info);
        /// <summary>
        /// FileExists answers true for any path, so the refusals in the launcher theory come from
        /// its list alone.
        /// </summary>
        public bool FileExists(string path) => true;
    }
}
