/*
 * Drives the startup page over the demo machine services, with the confirmation dialog answered
 * yes. A user-scope entry toggles at once, with no question asked. A machine-scope entry asks
 * first, then goes through the elevated toggle. Each switch writes the StartupApproved value,
 * whose first byte is 0x02 for enabled and 0x03 for disabled. A reader wrapper marks Steam as one
 * the rules keep. Its switch then stays locked until "disable anyway" is confirmed.
 */
using System.Diagnostics;
using Lanvaria.App.Services;
using Lanvaria.App.ViewModels;
using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.Tests.Startup;

public class StartupPageTests
{
    [Fact]
    public async Task Demo_machine_is_listed_by_category_and_user_and_machine_entries_toggle()
    {
        // The services App.BuildServices registers for --demo-startup; the confirmation dialog
        // is answered "yes" in its place.
        var demo = new StartupDemo();
        // Records every confirmation title and accepts it, so the test can check which toggles
        // asked.
        var confirm = new ConfirmAll();
        var vm = new StartupViewModel(demo.ReaderService, demo.ToggleService, demo.Elevation, confirm,
            new NullStartupActionJournal(), new SystemToolLauncher(new NoStarter()), new InlineDispatcher(), isDemo: true);

        // Loading the page reads the entries and builds the groups and the summary.
        await vm.PageShownAsync();

        Assert.Null(vm.Error);
        // The headers carry each group's count. 2 + 1 + 2 + 4 gives the nine entries of the
        // summary.
        Assert.Equal(["Launchers · 2", "Overlays · 1", "Outils · 2", "Inconnues · 4"], vm.Groups.Select(g => g.Header));
        Assert.Equal("9 entrées · 8 actives", vm.SummaryText);
        var rows = vm.Groups.SelectMany(g => g.Rows).ToDictionary(r => r.Name);
        Assert.False(rows["EpicGamesLauncher"].IsEnabled);
        Assert.Equal("Se met à jour au lancement.", rows["Discord"].Note);
        Assert.Equal("OBS Studio", rows["OBS Studio.lnk"].Title);
        Assert.True(rows["SecurityHealth"].IsSuspicious);
        // This entry has no switch, so it cannot be toggled from the page.
        Assert.False(rows[@"\DemoVendor\Mise à jour au démarrage"].HasSwitch);

        // A user entry: off, then on again, at once, in the user's StartupApproved.
        var steam = rows["Steam"];
        // Toggling runs in the background. Awaiting Toggling waits for the registry write before
        // it is checked.
        steam.ToggleCommand.Execute(null);
        await vm.Toggling;
        Assert.False(steam.IsEnabled);
        Assert.Equal(0x03, Approved(demo, Hive.CurrentUser, "Steam"));
        steam.ToggleCommand.Execute(null);
        await vm.Toggling;
        Assert.True(steam.IsEnabled);
        Assert.Equal(0x02, Approved(demo, Hive.CurrentUser, "Steam"));
        // Neither user-scope toggle asked for confirmation.
        Assert.Empty(confirm.Asked);

        // A machine entry: the confirmation, then the elevated toggle writes the machine's value.
        var helper = rows["DemoVendor Helper"];
        // A machine-scope entry shows the administrator shield and asks before it changes.
        Assert.True(helper.ShowsAdminShield);
        helper.ToggleCommand.Execute(null);
        await vm.Toggling;
        Assert.Equal("Désactiver « DemoVendor Helper » au démarrage ?", Assert.Single(confirm.Asked));
        Assert.False(helper.IsEnabled);
        Assert.Null(helper.Message);
        Assert.Equal(0x03, Approved(demo, Hive.LocalMachine64, "DemoVendor Helper"));
        // One fewer active entry: the count drops from 8 to 7 after the machine entry is disabled.
        Assert.Equal("9 entrées · 7 actives", vm.SummaryText);
    }

    [Fact]
    public async Task Entry_the_rules_keep_is_locked_until_disabled_anyway()
    {
        var demo = new StartupDemo();
        var confirm = new ConfirmAll();
        // The wrapper changes only what the reader returns. The toggle service and the registry
        // are still the demo's.
        var vm = new StartupViewModel(new KeepSteam(demo.ReaderService), demo.ToggleService, demo.Elevation, confirm,
            new NullStartupActionJournal(), new SystemToolLauncher(new NoStarter()), new InlineDispatcher(), isDemo: true);
        await vm.PageShownAsync();
        var steam = vm.Groups.SelectMany(g => g.Rows).Single(r => r.Name == "Steam");
        Assert.True(steam.IsSwitchLocked && steam.CanDisableAnyway);

        // A plain toggle on a locked entry does nothing: it stays enabled and the registry gets no
        // write.
        steam.ToggleCommand.Execute(null);
        await vm.Toggling;
        Assert.True(steam.IsEnabled);
        Assert.Equal(0, demo.Registry.Writes);

        // Disable anyway goes through the confirmation, then writes the disabled byte like a
        // normal toggle.
        steam.DisableAnywayCommand.Execute(null);
        await vm.Toggling;
        Assert.Equal("Désactiver « Steam » quand même ?", Assert.Single(confirm.Asked));
        Assert.False(steam.IsEnabled);
        Assert.Equal(0x03, Approved(demo, Hive.CurrentUser, "Steam"));
    }

    /// <summary>The demo's reading, with Steam marked as an entry not to disable.</summary>
    private sealed class KeepSteam(IStartupReaderService inner) : IStartupReaderService
    {
        /// <summary>
        /// Rebuilds Steam's entry with the Indispensable category, the keep flag set to true and a
        /// reason note, and leaves every other entry as it is. Identity is set through the
        /// initializer, since the constructor does not take it.
        /// </summary>
        public StartupScan Read()
        {
            var scan = inner.Read();
            return scan with
            {
                Entries = scan.Entries.Select(e => e.Name != "Steam" ? e
                    : new StartupEntry(e.Name, e.Command, e.Source, e.Enabled, StartupCategory.Indispensable, true, "Gardé.", e.CanToggle, e.MachineScope)
                    { Identity = e.Identity }).ToList(),
            };
        }
    }

    private static byte Approved(StartupDemo demo, Hive hive, string name)
    {
        // Maps the hive to its Run source to get the StartupApproved key, then reads the entry's
        // byte array from that key. The TryApprovedLocation result is not checked.
        StartupApproved.TryApprovedLocation(hive == Hive.CurrentUser ? StartupSource.RunHkcu : StartupSource.RunHklm, out _, out var key);
        return Assert.IsType<byte[]>(demo.Registry.GetValue(hive, key, name))[0];
    }

    private sealed class ConfirmAll : IStartupConfirmService
    {
        public List<string> Asked { get; } = [];

        /// <summary>
        /// Stores the dialog title, runs its confirm command as the button would, and answers yes.
        /// </summary>
        public Task<bool> ConfirmAsync(StartupConfirmViewModel dialog)
        {
            Asked.Add(dialog.Title);
            dialog.ConfirmCommand.Execute(null);
            return Task.FromResult(true);
        }
    }

    private sealed class NoStarter : IProcessStarter
    {
        /// <summary>
        /// Starting a process fails loudly, and no file is ever reported as present.
        /// </summary>
        public void Start(ProcessStartInfo info) => throw new InvalidOperationException("nothing is started in the demo");
        public bool FileExists(string path) => false;
    }
}
