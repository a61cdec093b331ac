using System.Text.Json;
using Lanvaria.App.Elevation;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.Tests.Elevation;

/// <summary>
/// The elevated helper, both sides. On Linux the exchange folder (ElevatedRequestDirectory: Win32
/// handles) and PathGuard (drive-letter paths) cannot run, so ElevatedEntryPoint.Run stops at
/// Open and the launcher before it starts anything: these tests take the launcher's request
/// bytes, the helper's checks and action, and the parent's reading of the answer on each side of
/// that exchange.
/// </summary>
public class ElevatedHelperTests
{
    private const string Hash = "ABABABABABABABABABABABABABABABABABABABABABABABABABABABABABABABAB";

    private sealed class Token(bool elevated) : IProcessElevation
    {
        public bool IsElevated => elevated;
    }

    private sealed class Runner(ElevatedResult answer) : IElevatedStartupRunner
    {
        public Task<ElevatedResult> RunStartupToggleAsync(StartupEntry entry, bool enabled, CancellationToken ct) => Task.FromResult(answer);
    }

    /// <summary>The request as ElevationLauncher.LaunchAsync writes it.</summary>
    private static byte[] RequestBytes(string kind, JsonElement payload) => JsonSerializer.SerializeToUtf8Bytes(
        new ElevatedOperation(kind, payload, @"C:\Users\Bob\AppData\Local\Lanvaria\elevated\0\result.json"), ElevatedRequest.Options);

    /// <summary>result.json written by the helper and read back as ElevationLauncher.ReadResult does.</summary>
    private static ElevatedResult? Reread(ElevatedResult r) => JsonSerializer.Deserialize<ElevatedResult>(
        JsonSerializer.SerializeToUtf8Bytes(r, ElevatedRequest.Options), ElevatedRequest.Options);

    [Fact]
    public async Task Machine_startup_toggle_asked_by_the_launcher_is_applied_by_the_helper_and_read_back_by_the_parent()
    {
        var demo = new StartupDemo();
        var entry = demo.Reader.Read().Entries.Single(e => e.Source == StartupSource.RunHklm);
        Assert.True(entry.Enabled);

        // Parent: the request of RunStartupToggleAsync and its hash.
        var bytes = RequestBytes("startup-toggle", StartupToggleRequest.ToPayload(entry, false));
        var hash = ElevatedRequest.HashBytes(bytes);

        // Helper: the hash check, the parse and the startup action of Run, over the in-memory registry.
        Assert.True(ElevatedRequest.HashMatches(bytes, hash));
        var op = ElevatedRequest.Parse(bytes);
        var outcome = StartupElevatedToggle.Execute(op.Payload, demo.Registry, demo.Files, demo.Registry);
        Assert.True(outcome.IsOk, outcome.Reason);
        var written = new ElevatedResult(true, null, null) { StartupChange = outcome.Change, Kind = op.Kind };

        // Parent: the answer is taken only for the change it asked for, then translated for the page.
        var read = Reread(written);
        Assert.Null(ElevationLauncher.AcceptStartup(ElevatedEntryPoint.ExitOk, read, entry.Source, entry.Name, enabled: true));
        var accepted = ElevationLauncher.AcceptStartup(ElevatedEntryPoint.ExitOk, read, entry.Source, entry.Name, enabled: false);
        var shown = await new LauncherStartupElevation(new Runner(accepted!)).SetAsync(entry, false, CancellationToken.None);

        Assert.Equal(StartupElevationOutcome.Ok, shown.Outcome);
        Assert.Equal((entry.Name, true, false), (shown.Change!.Name, shown.Change.EnabledBefore, shown.Change.EnabledAfter));
        Assert.False(demo.Reader.Read().Entries.Single(e => e.Source == StartupSource.RunHklm).Enabled);
        Assert.Equal(1, demo.Registry.Writes);
    }

    [Theory]
    [InlineData("as-written", true)]
    [InlineData("lower-case-hash", true)]
    [InlineData("changed-request", false)]
    [InlineData("short-hash", false)]
    public void Helper_takes_only_the_clean_request_the_launcher_hashed(string change, bool taken)
    {
        var request = new CleanRequest(["windows-temp"], [@"C:\Windows\Temp\a.tmp", @"C:\Windows\Temp\b"]);
        var bytes = RequestBytes("clean", JsonSerializer.SerializeToElement(request, ElevatedRequest.Options));
        var hash = ElevatedRequest.HashBytes(bytes);
        if (change == "lower-case-hash") hash = hash.ToLowerInvariant();
        if (change == "short-hash") hash = hash[1..];
        if (change == "changed-request")   // another path under the same rule, still a well-formed request
            bytes = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(bytes).Replace(@"Temp\\b""", @"Temp\\c"""));

        // A mismatch is what Run answers with exit 4, before parsing: the changed request would parse.
        Assert.Equal(taken, ElevatedRequest.HashMatches(bytes, hash));
        var op = ElevatedRequest.Parse(bytes);
        var read = ElevatedRequest.ParseCleanRequest(op.Payload);
        Assert.Equal("clean", op.Kind);
        Assert.Equal(request.RuleIds, read.RuleIds);
        Assert.Equal(change == "changed-request" ? [@"C:\Windows\Temp\a.tmp", @"C:\Windows\Temp\c"] : request.Paths, read.Paths);
    }

    [Theory]
    [InlineData(false, "--elevated-op|C:\\x\\request.json", ElevatedEntryPoint.ExitRejected)]
    [InlineData(false, "--elevated-hash|" + Hash, ElevatedEntryPoint.ExitRejected)]
    [InlineData(false, "--elevated-op| |--elevated-hash|" + Hash, ElevatedEntryPoint.ExitRejected)]
    [InlineData(false, "--elevated-op|C:\\x\\request.json|--elevated-hash|" + Hash, ElevatedEntryPoint.ExitNotElevated)]
    // Elevated, the request folder is opened next: a missing one (on Linux, any: Win32 call) is rejected.
    [InlineData(true, "--elevated-op|C:\\lanvaria-none\\request.json|--elevated-hash|" + Hash, ElevatedEntryPoint.ExitRejected)]
    public void Helper_checks_its_arguments_then_the_token_before_touching_the_request(bool elevated, string args, int exit)
    {
        var demo = new StartupDemo();
        var env = new ElevationEnvironment(new Token(elevated),
            () => new GuardContext(@"C:\Windows", @"C:\Users\Bob", @"C:\Program Files", []), _ => [],
            CacheRuleLoader.LoadEmbedded, () => new PathExpander(new Dictionary<string, string>(), [], []),
            Startup: () => new StartupElevatedDependencies(demo.Registry, demo.Files, demo.Registry));

        Assert.Equal(exit, ElevatedEntryPoint.Run(args.Split('|'), env));
        Assert.Equal(0, demo.Registry.Writes);
    }

    [Fact]
    public void Elevated_guard_protects_every_profile_of_the_machine_and_no_downloads()
    {
        var own = new GuardContext(@"C:\Windows", @"C:\Users\Bob", @"C:\Program Files", [@"C:\Users\Bob\Documents"])
        { DownloadsDirs = [@"C:\Users\Bob\Downloads"] };
        // An unreadable ProfileList is tolerated while the Users folder can be listed.
        var roots = ElevatedGuard.MachineProfileRoots(() => throw new IOException(),
            () => [@"C:\Users\Alice", @"C:\Users\Bob", @"c:\users\alice", @"C:\Users\..\Windows", @"\\srv\profiles\Eve"]);
        var ctx = ElevatedGuard.BuildContext(own, roots);

        Assert.Equal([@"C:\Users\Bob\Documents", @"C:\Users\Alice", @"C:\Users\Bob"], ctx.KnownFolders);
        Assert.Empty(ctx.DownloadsDirs);
        // With neither source readable the clean is refused (Run: exit 1, "Opération refusée").
        var ex = Assert.Throws<InvalidOperationException>(() => ElevatedGuard.MachineProfileRoots(
            () => throw new IOException(), () => throw new UnauthorizedAccessException()));
        Assert.Equal(ElevatedGuard.ProfilesUnavailable, ex.Message);
    }

    [Theory]
    [InlineData(ElevatedEntryPoint.ExitOk, "report", true)]
    [InlineData(ElevatedEntryPoint.ExitFailed, "refused", true)]
    [InlineData(ElevatedEntryPoint.ExitOk, "relative-path", false)]
    [InlineData(ElevatedEntryPoint.ExitOk, "no-report", false)]
    [InlineData(ElevatedEntryPoint.ExitOk, "startup-answer", false)]
    [InlineData(ElevatedEntryPoint.ExitFailed, "report", false)]
    [InlineData(ElevatedEntryPoint.ExitHashMismatch, "refused", false)]
    public void Parent_takes_a_clean_answer_only_as_the_helper_contract_allows(int exit, string answer, bool taken)
    {
        var full = Path.Combine(Path.GetTempPath(), "cache", "a.tmp");
        CleanReport Report(string path) => new(10, 100, 110, 0,
            [new CleanEntryResult(path, 10, DeleteMethod.Permanent, true, false, "")]);
        var written = answer switch
        {
            "report" => new ElevatedResult(true, null, Report(full)),
            "relative-path" => new ElevatedResult(true, null, Report(@"cache\a.tmp")),
            "no-report" => new ElevatedResult(true, null, null),
            "startup-answer" => new ElevatedResult(true, null, null) { Kind = "startup-toggle" },
            _ => new ElevatedResult(false, "Type d'opération inconnu.", null),
        };
        written = written with { Kind = written.Kind ?? "clean" };

        var accepted = ElevationLauncher.Accept(exit, Reread(written));

        Assert.Equal(taken, accepted != null);
        if (taken) Assert.Equal(written.Report?.Entries.Single().Path, accepted!.Report?.Entries.Single().Path);
    }

    [Fact]
    public async Task Entry_of_one_user_is_refused_before_any_elevation()
    {
        using var tree = new TempTree();
        var demo = new StartupDemo();
        var steam = demo.Reader.Read().Entries.Single(e => e.Name == "Steam");
        var launcher = new ElevationLauncher(null, baseDirectory: tree.PathOf("elevated"));

        var shown = await new LauncherStartupElevation(launcher).SetAsync(steam, false, CancellationToken.None);

        Assert.Equal(StartupElevationOutcome.Failed, shown.Outcome);
        Assert.StartsWith("Demande refusée : Seules les entrées communes", shown.Message);
        Assert.False(Directory.Exists(tree.PathOf("elevated")));
        Assert.Null(launcher.PendingExit);
    }
}
