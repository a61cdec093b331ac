using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>Outcome of a change to a startup entry.</summary>
public sealed record ToggleResult(ToggleOutcome Outcome, string? Reason = null, StartupChange? Change = null)
{
    /// <summary>The change to remember and be able to undo.</summary>
    public StartupChange? Change { get; init; } = Change;

    public bool IsOk => Outcome == ToggleOutcome.Ok;

    public static ToggleResult Ok(StartupChange? change = null) => new(ToggleOutcome.Ok, null, change);
    public static ToggleResult NotToggleable(string reason) => new(ToggleOutcome.NotToggleable, reason, null);
    public static ToggleResult Failed(string reason) => new(ToggleOutcome.Failed, reason, null);

    /// <summary>Reported for a machine-wide entry when the app is not elevated.</summary>
    public static ToggleResult RequiresAdmin { get; } = new(
        ToggleOutcome.RequiresAdmin,
        "Cette entrée est commune à tous les utilisateurs : la changer demande le mode administrateur.");
}

/// <summary>What makes a startup entry recognisable across reads, so the only entries we restore are the ones still in place.</summary>
public static class StartupIdentity
{
    /// <summary>The identity of a <c>Run</c> value: where it sits and what it holds, kind included so a re-typed <c>REG_EXPAND_SZ</c> is another entry.</summary>
    public static string ForRegistry(string kind, string raw)
    {
        ArgumentNullException.ThrowIfNull(kind);
        ArgumentNullException.ThrowIfNull(raw);
        // The newline keeps kind and value apart, so "REG_SZ" with "a.exe" hashes "REG_SZ\na.exe"
        // and no other pair of kind and value can produce the same text.
        return Hash(kind + "\n" + raw);
    }

    /// <summary>The identity of a file in a startup folder: its name and its <paramref name="fingerprint"/>, or a placeholder when the content could not be read.</summary>
    public static string ForFolderFile(string fileName, string? fingerprint)
    {
        ArgumentNullException.ThrowIfNull(fileName);
        // Every file whose content could not be read gets "?", so two such files with the same
        // name share one identity whatever they hold.
        return Hash(fileName + "\n" + (fingerprint ?? "?"));
    }

    /// <summary>
    /// SHA-256 written as uppercase hex, so an identity is always 64 characters long.
    /// </summary>
    private static string Hash(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>What a read of the startup makes of the machine: the entries, and notes on what it could not read.</summary>
public sealed record StartupScan(IReadOnlyList<StartupEntry> Entries, IReadOnlyList<string> Notes);

/// <summary>Helpers shared by the various startup mechanisms.</summary>
internal static class StartupCommands
{
    /// <summary>The Run value, trimmed and with its environment variables expanded.</summary>
    public static string Run(string raw) => Environment.ExpandEnvironmentVariables(raw.Trim());

    /// <summary>The Run value, with the kind it is stored under, and the identity under which the scan brings it back and the undo finds it.</summary>
    public static (string Data, string Identity)? RunValue(IRegistryReader reg, Hive hive, string name)
    {
        const string runSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run"; // relative to the hive
        // A value that is not a string, such as a DWORD or binary value, yields null and is left
        // out of the scan.
        if (reg.GetValue(hive, runSubKey, name) is not string raw)
            return null;
        // When the kind cannot be read it is taken as REG_SZ, so the identity still forms, though
        // a later read that does get the kind will not match it.
        var kind = reg.GetValueKind(hive, runSubKey, name) ?? "REG_SZ";
        return (raw, StartupIdentity.ForRegistry(kind, raw));
    }

    /// <summary>What is known about what a path points at.</summary>
    public static ProbeState Probe(IStartupFiles files, string? path)
    {
        // A missing path is treated as local, since there is nothing to reach over the network.
        if (path is null) return ProbeState.Local;
        // The non-standard check comes before the UNC check, so such a path is reported as
        // non-standard and never as a network path.
        if (StartupPaths.IsNonStandard(path)) return ProbeState.NonStandard;
        if (StartupPaths.IsUnc(path)) return ProbeState.Network;
        try { return files.IsNetworkDrive(path) ? ProbeState.Network : ProbeState.Local; }
        catch (Exception) { return ProbeState.Network; }
    }

    /// <summary>Reads a file's fingerprint and folds it into the identity.</summary>
    public static string FolderIdentity(IStartupFiles files, string folder, string fileName)
    {
        string? fingerprint = null;
        var target = Path.Combine(folder, fileName);
        // The fingerprint is read only from a local file; any other file, or a read that throws,
        // falls back to the "?" identity.
        if (Probe(files, target) is ProbeState.Local)
            try { fingerprint = files.Fingerprint(target); }
            catch (Exception) { fingerprint = null; }
        return StartupIdentity.ForFolderFile(fileName, fingerprint);
    }

    /// <summary>
    /// What a file in a startup folder actually does. A shortcut is opened: the command we had been showing
    /// (its path, in quotes) was not what runs, which is what left these entries without a publisher and without an icon.
    /// </summary>
    public static string Folder(IStartupFiles files, string folder, string fileName, out string? exe, out string args)
    {
        var path = Path.Combine(folder, fileName);
        exe = null;
        args = "";
        var ext = Path.GetExtension(fileName);

        if (ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            // The target, not the folder where the shortcut happens to be.
            if (Probe(files, path) is not ProbeState.Local) return path;
            (string Target, string Args)? target = null;
            // A shortcut that cannot be resolved is shown by its own path, the same as one that
            // resolves to an empty target.
            try { target = files.ResolveShortcut(path); }
            catch (Exception) { }
            if (target is not { } resolved || string.IsNullOrWhiteSpace(resolved.Target)) return path;

            exe = resolved.Target.Trim();
            args = (resolved.Args ?? "").Trim();
            // With target C:\App\a.exe and arguments "-x", the command reads "C:\App\a.exe" -x,
            // with the path in quotes.
            return args.Length == 0 ? $"\"{exe}\"" : $"\"{exe}\" {args}";
        }

        // A .url file has no executable to probe; any other file that is not a shortcut is its own
        // executable.
        if (!ext.Equals(".url", StringComparison.OrdinalIgnoreCase)) exe = path;
        return path;
    }

    /// <summary>A name that lets us tell two files apart, with nothing to write straight to the disk.</summary>
    public static bool IsPlainFolderFileName(string name) =>
        name is not null
        && StartupPaths.IsPlainSegment(name) && !name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);

    /// <summary>A name the listing hands us, which the Explorer wrote to whatever it could carry.</summary>
    public static bool IsListedFolderFileName(string name) =>
        !string.IsNullOrWhiteSpace(name)
        && name.IndexOfAny(['\\', '/', '\0']) < 0
        && name is not ("." or "..")
        && !name.Trim().Equals("desktop.ini", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Reads what starts with the computer.</summary>
public sealed class StartupReader
{
    /// <summary>One shared explanation, so the line reads the same beside a visible script as beside one that was taken away.</summary>
    public const string ScriptWhy = "Script lancé au démarrage : vérifie d'où il vient.";

    private readonly IRegistryReader _reg;
    private readonly IScheduledTasks _tasks;
    private readonly IStartupFiles _files;
    private readonly StartupClassifier _classifier;

    public StartupReader(IRegistryReader reg, IScheduledTasks tasks, IStartupFiles files, StartupClassifier classifier)
    {
        _reg = reg; _tasks = tasks; _files = files; _classifier = classifier;
    }

    /// <summary>Reader wired to this machine.</summary>
    public static StartupReader ForThisMachine(StartupRules rules) => new(
        new WindowsRegistryReader(),
        new WindowsScheduledTasks(),
        new WindowsStartupFiles(),
        new StartupClassifier(rules));

    /// <summary>Reads every source and returns only the entries.</summary>
    public IReadOnlyList<StartupEntry> ReadAll() => Read().Entries;

    /// <summary>
    /// Reads every source and returns the entries together with what could not be read, instead of letting a
    /// location it cannot open take the whole listing with it, or leaving the absence of a folder unexplained.
    /// </summary>
    public StartupScan Read()
    {
        var list = new List<StartupEntry>();
        var notes = new List<string>();

        // The order of these arrays is the order of the entries in the listing.
        StartupSource[] runSources = [StartupSource.RunHkcu, StartupSource.RunHklm, StartupSource.RunHklm32];
        foreach (var s in runSources)
            Guarded(notes, Label(s), () => list.AddRange(ReadRun(s, notes)));

        StartupSource[] folderSources = [StartupSource.DossierUtilisateur, StartupSource.DossierCommun];
        foreach (var s in folderSources)
            Guarded(notes, Label(s), () => list.AddRange(ReadFolder(s, notes)));

        Guarded(notes, Label(StartupSource.TachePlanifiee), () => list.AddRange(ReadTasks(notes)));

        // Notes from the task reader come after the per-source notes, and failing to read them
        // does not cost the scan.
        try { notes.AddRange(_tasks.Notes); }
        catch (Exception) { }

        return new StartupScan(list, notes);
    }

    /// <summary>The name shown for a source.</summary>
    public static string Label(StartupSource s) => s switch
    {
        StartupSource.RunHkcu => "Registre de l'utilisateur (Run)",
        StartupSource.RunHklm => "Registre de la machine (Run)",
        StartupSource.RunHklm32 => "Registre de la machine, applis 32 bits (Run)",
        StartupSource.DossierUtilisateur => "Dossier Démarrage de l'utilisateur",
        StartupSource.DossierCommun => "Dossier Démarrage commun",
        StartupSource.TachePlanifiee => "Tâches planifiées à l'ouverture de session",
        _ => s.ToString(),
    };

    /// <summary>An empty or placeholder publisher becomes null, for an entry without one.</summary>
    public static string? CleanPublisher(string? company) =>
        string.IsNullOrWhiteSpace(company) || company.Trim() is var c
        && (c.StartsWith("TODO", StringComparison.OrdinalIgnoreCase) || c.IndexOfAny(['<', '>']) >= 0)
            ? null
            : company.Trim();

    /// <summary>Only the access and read failures we can explain in one line; anything else is a bug and should surface.</summary>
    private static void Guarded(List<string> notes, string label, Action read)
    {
        // Only the listed exceptions become notes; any other one ends the whole read.
        try { read(); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException)
        { notes.Add($"{label} : accès refusé, non lu."); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException)
        { notes.Add($"{label} : illisible ({ex.Message})."); }
    }

    private IEnumerable<StartupEntry> ReadRun(StartupSource source, List<string> notes)
    {
        StartupApproved.TryRunLocation(source, out var hive);
        // The list is built in full before it is returned, so a source that fails halfway adds
        // none of its entries.
        var list = new List<StartupEntry>();
        foreach (var name in _reg.ValueNames(hive, @"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            // An empty name is the key's default value, which is not a startup entry.
            if (string.IsNullOrEmpty(name)) continue;
            if (StartupCommands.RunValue(_reg, hive, name) is not (var raw, var identity))
                continue;

            string? exe = null, token = null, exeAbsolute = null;
            if (CommandLine.TryGetExecutableRaw(raw, out var rawExe, out var args))
            {
                // "Rundll32.EXE ..." : the token keeps its case, its extension is still one.
                exe = rawExe;
                token = args;
                // The raw token is kept for the name and the classification, while the path to
                // probe is expanded and made absolute.
                exeAbsolute = CommandLine.AbsoluteOrNull(Environment.ExpandEnvironmentVariables(rawExe).Trim());
            }
            // The command is shown expanded, but the identity comes from the unexpanded value, so
            // an environment change alone does not change it.
            list.Add(Make(source, name, StartupCommands.Run(raw), exeAbsolute, exe, token, identity, notes));
        }
        return list;
    }

    private IEnumerable<StartupEntry> ReadFolder(StartupSource source, List<string> notes)
    {
        string? folder = source == StartupSource.DossierUtilisateur ? _files.UserStartupFolder : _files.CommonStartupFolder;
        // A folder that does not exist gives no entries and no note.
        if (string.IsNullOrWhiteSpace(folder)) return Array.Empty<StartupEntry>();

        var list = new List<StartupEntry>();
        foreach (var fileName in _files.ListFiles(folder))
        {
            // Names that could reach outside the folder, and desktop.ini, are skipped.
            if (!StartupCommands.IsListedFolderFileName(fileName)) continue;
            var command = StartupCommands.Folder(_files, folder, fileName, out var exe, out var args);
            var exeAbs = exe is null ? null : CommandLine.AbsoluteOrNull(exe);
            // "Run.vbs" names where the entry comes from, not how it runs: it has to be carried apart from
            // the executable that is actually started, for both the shown name and its visibility later on.
            var identity = StartupCommands.FolderIdentity(_files, folder, fileName);
            // Without an executable, the file name stands in as the token, and passing scriptFile
            // lets a .vbs file be flagged even when its shortcut target is not a script.
            list.Add(Make(source, fileName, command, exeAbs, exe ?? fileName, args, identity, notes, scriptFile: fileName));
        }
        return list;
    }

    private IEnumerable<StartupEntry> ReadTasks(List<string> notes)
    {
        var list = new List<StartupEntry>();
        foreach (var (name, raw, enabled) in _tasks.LogonTasks())
        {
            // A task without a name cannot be shown or identified, so it is skipped.
            if (string.IsNullOrWhiteSpace(name)) continue;

            string? exeAbsolute = null, exe = null, args = null;
            if (CommandLine.TryGetExecutableRaw(raw, out var rawExe, out var argsRaw))
            {
                // "Rundll32.EXE ..." : kept as is for the name shown, the args too.
                exe = rawExe;
                args = argsRaw;
                exeAbsolute = CommandLine.AbsoluteOrNull(Environment.ExpandEnvironmentVariables(rawExe).Trim());
            }

            // The task's own name, its executable and its arguments.
            var classification = Classify(StartupEntry.Leaf(name), exe, args, null);

            var (exists, publisher) = ProbeTarget(StartupSource.TachePlanifiee, name, exeAbsolute, notes);

            // Tasks are read-only and carry no identity, so they can never be toggled or restored.
            list.Add(new StartupEntry(name, raw ?? "", StartupSource.TachePlanifiee, enabled,
                     classification.Category, classification.DoNotDisable, classification.Why, writable: false, machineScope: false)
            {
                ExecutablePath = exeAbsolute,
                ExecutableExists = exists,
                Publisher = publisher,
                Note = classification.Note,
                SuspiciousName = classification.SuspiciousName,
            });
        }
        return list;
    }

    /// <summary>A script is never classified by its name: it gets the shared script explanation.</summary>
    private StartupClassification Classify(string name, string? token, string? args, string? scriptFile)
    {
        // A script is flagged whether the script is the folder file itself or the executable on
        // the command line, and it is never marked do-not-disable.
        if (IsScript(scriptFile) || IsScript(token))
            return new StartupClassification(StartupCategory.Inconnu, false, ScriptWhy);
        return _classifier.Classify(name, token, args);
    }

    private (bool? Exists, string? Publisher) ProbeTarget(StartupSource source, string name, string? exe, List<string> notes)
    {
        // With no executable there is nothing to check, so existence and publisher stay unknown
        // and no note is added.
        if (exe is null) return (null, null);
        switch (StartupCommands.Probe(_files, exe))
        {
            case ProbeState.Network:
                notes.Add($"{Label(source)}, {name} : cible sur le réseau, non vérifiée.");
                return (null, null);
            case ProbeState.NonStandard:
                notes.Add($"{Label(source)}, {name} : chemin non standard, non vérifié.");
                return (null, null);
            default:
                bool? exists;
                // A failed check leaves existence unknown instead of reporting the file as
                // missing.
                try { exists = _files.FileExists(exe); }
                catch (Exception) { exists = null; }

                string? publisher = null;
                // The publisher is read only for a file known to exist; a failure leaves the
                // publisher empty instead of failing the entry.
                if (exists == true)
                    try { publisher = CleanPublisher(_files.Publisher(exe)); }
                    catch (Exception) { publisher = null; }
                return (exists, publisher);
        }
    }

    private StartupEntry Make(StartupSource source, string name, string command, string? exe, string? token,
                              string? args, string identity, List<string> notes, string? scriptFile = null)
    {
        // Machine-wide entries are toggled under the machine's own `Approved`, both ways: looking in the user's own
        // only would mark one that is off machine-wide as still on.
        StartupApproved.TryApprovedLocation(source, out var approvedHive, out var approvedPath);
        // Anything stored there that is not a byte array is read as null.
        var raw = _reg.GetValue(approvedHive, approvedPath, name) as byte[];
        var enabled = StartupApproved.IsEnabled(raw);

        var classification = Classify(name, token, args, scriptFile);
        var (exists, publisher) = ProbeTarget(source, name, exe, notes);

        return new StartupEntry(name, command, source, enabled, classification.Category, classification.DoNotDisable,
                                classification.Why, writable: true, machineScope: StartupApproved.IsMachineSource(source))
        {
            ExecutablePath = exe,
            ExecutableExists = exists,
            Publisher = publisher,
            Note = classification.Note,
            SuspiciousName = classification.SuspiciousName,
            Identity = identity,
        };
    }

    /// <summary>Extensions for which <c>wscript</c> executes code: a file of this kind is never a label, wherever it lived.</summary>
    public static readonly IReadOnlySet<string> ScriptExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".ps1", ".bat", ".cmd", ".hta",
    };

    /// <summary>Whether a file can carry code the title of its folder or of its file does not name.</summary>
    internal static bool IsScript(string? p) => p is not null && ScriptExtensions.Contains(Path.GetExtension(p));
}
