using System.Text.RegularExpressions;
using Lanvaria.Core.Software;

namespace Lanvaria.Core.Games;

/// Turns the raw uninstall command of a program into something
/// <see cref="ProcessStartInfo"/> can run: an executable and its arguments.
///
/// A cautious reading decides what runs. Quoted executables are separated from
/// their arguments. An executable variable that opens the command is expanded,
/// because that is what such a command means when it runs. Everything else runs
/// as it is: a request that is not a command in its own right is refused, not
/// split, executed, or crashed.
public static class UninstallCommand
{
    /// Separates a quoted executable from its arguments.
    /// <c>"C:\\Program Files\\X\\x.exe" /S</c> becomes <c>C:\\Program Files\\X\\x.exe</c> and <c>/S</c>.
    /// An unclosed quote, or a quote closed without a gap, is refused rather than split.
    public static bool TryParse(string? raw, out string exe, out string args)
        => TryParse(raw, SystemRoot(), out exe, out args);

    /// <summary>
    /// Every refusal returns false with exe and args left empty. An unusable Windows folder refuses
    /// every command, because the system-folder and msiexec checks below cannot be made without it.
    /// </summary>
    internal static bool TryParse(string? raw, string? windowsFolder, out string exe, out string args)
    {
        exe = string.Empty;
        args = string.Empty;

        var windows = GameDetectorSupport.NormalizeFolder(windowsFolder);
        if (windows is null) return false;

        // A control character anywhere refuses the whole command rather than being stripped.
        if (string.IsNullOrWhiteSpace(raw) || raw.Trim().Any(char.IsControl))
            return false;

        var text = raw.Trim();
        string name, rest;

        // A quoted executable is separated from what follows at the closing
        // quote: commit to the quote and refuse an unclosed one, rather than
        // splitting, executing, or crashing on it.
        if (text[0] == '"')
        {
            var close = text.IndexOf('"', 1);
            // A close of -1 is an unclosed quote, and a close of 1 is an empty pair: "" /S names
            // no executable.
            if (close <= 1) return false;
            // Inside quotes every variable is expanded, not only a leading one, and the result
            // then goes through the same path checks.
            name = Expand(text[1..close]);
            rest = text[(close + 1)..];

            // Closing the quote is not what makes this an executable: "C:\app"/x
            // would still be a directory plus a mangled argument, run anyway.
            if (rest.Length > 0 && !char.IsWhiteSpace(rest[0])) return false;
        }
        else
        {
            // Only a variable that opens the command is expanded. Doing it first lets the
            // drive-path pattern below see the real path.
            var variable = LeadingVariable.Match(text);
            if (variable.Success)
                text = Expand(variable.Value) + text[variable.Length..];

            // The lazy match stops at the first ".exe" followed by whitespace or the end.
            // "C:\a.exe.bak /S" does not match and falls to the split at the first space.
            var exePath = UnquotedExe.Match(text);
            if (exePath.Success)
            {
                name = exePath.Groups["p"].Value;
                rest = text[exePath.Length..];
            }
            else
            {
                // Without a recognised .exe path, the name ends at the first space or tab. An
                // unquoted path with spaces is then cut short and fails the checks below.
                var cut = text.IndexOfAny(new[] { ' ', '\t' });
                name = cut < 0 ? text : text[..cut];
                rest = cut < 0 ? "" : text[cut..];
            }
        }

        // Trailing whitespace is noise, not an argument: "/X " would pass a space
        // to the installer and change what it does.
        rest = rest.Trim();

        // Only the bare name is caught here. A full path to msiexec.exe goes through
        // IsAcceptableExecutable and must sit in a system folder.
        if (IsMsiExec(name))
        {
            // msiexec with no arguments only opens the installer: nothing to run.
            // The one refusal that is not about a path, whatever the folder.
            if (rest.Length == 0) return false;

            // The bare name is never searched for: it is resolved to the copy in
            // the system folder of the Windows folder in use.
            exe = GameDetectorSupport.SameFolder(Path.GetDirectoryName(Environment.SystemDirectory) ?? "", windows)
                ? Path.Combine(Environment.SystemDirectory, "msiexec.exe")
                : Path.Combine(windows, "System32", "msiexec.exe");
            args = rest;
            return true;
        }

        // Every other name, including one produced by expansion, must be a full, plain drive path
        // to an .exe outside the Windows folder.
        if (!IsAcceptableExecutable(name, windows)) return false;

        exe = name;
        args = rest;
        return true;
    }

    // A leading variable opens a whole command and is always meant to be run:
    // "%ComSpec%", "%windir%\\System32\\msiexec.exe", "%ProgramFiles%\\App\\un.exe"
    // all resolve to something that runs as the program tried to. Any other
    // variable in an unquoted command is left as it is.
    private static readonly Regex LeadingVariable = new(@"^%[A-Za-z0-9_()]+%", RegexOptions.CultureInvariant);

    // An unquoted drive path up to the first ".exe" followed by whitespace or
    // the end: "C:\Program Files\App\un.exe /S" keeps its spaces in the path.
    private static readonly Regex UnquotedExe = new(@"^(?<p>[A-Za-z]:[\\/].*?\.exe)(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// On failure the text comes back unexpanded. ExpandEnvironmentVariables leaves an unknown
    /// %NAME% as it is, and the drive-path check then refuses it.
    /// </summary>
    private static string Expand(string text)
    {
        try { return Environment.ExpandEnvironmentVariables(text).Trim(); }
        catch (Exception) { return text; }
    }

    /// <summary>
    /// Exact names only: "msiexec /x{...}" splits to "msiexec", while "msiexec2.exe" is not caught.
    /// </summary>
    private static bool IsMsiExec(string name)
        => name.Equals("msiexec", StringComparison.OrdinalIgnoreCase)
        || name.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase);

    /// The Windows folder, for refusing a request to run the machine itself.
    /// <c>%SystemRoot%</c> is tried first, then the known folder.
    private static string? SystemRoot()
        => GameDetectorSupport.NormalizeFolder("%SystemRoot%")
        ?? GameDetectorSupport.NormalizeFolder(Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    // Not a drive path: a bare name or a relative one is not something the
    // registry should hand over, and must not be resolved against whatever
    // directory Lanvaria happens to be running from.
    private static readonly Regex DrivePath = new(@"^[A-Za-z]:[\\/]", RegexOptions.CultureInvariant);

    // Executables that are not games but turn up as uninstall strings.
    // Shells and script hosts execute code passed as arguments; vbscript
    // runners, msbuild and installutil compile and run what they are handed.
    // None is a thing to uninstall, even in someone's own games folder.
    private static readonly HashSet<string> Refused = new(StringComparer.OrdinalIgnoreCase)
    {
        "cmd.exe", "powershell.exe", "powershell_ise.exe", "pwsh.exe",
        "wscript.exe", "cscript.exe", "mshta.exe", "rundll32.exe", "regsvr32.exe", "conhost.exe",
        "wmic.exe", "wsl.exe", "bash.exe", "forfiles.exe", "schtasks.exe", "reg.exe", "sc.exe",
        "certutil.exe", "bitsadmin.exe", "msbuild.exe", "installutil.exe", "regasm.exe",
        "regsvcs.exe", "explorer.exe",
    };

    private static bool IsAcceptableExecutable(string path, string windows)
    {
        bool control(string s) => s.Any(char.IsControl);
        try
        {
            // Empty names and control characters are rechecked here, since expansion can introduce
            // them.
            if (path.Length == 0 || control(path)) return false;

            // Only a full drive path is accepted.
            if (!DrivePath.IsMatch(path)) return false;

            // Characters no file name can hold, wildcards, a second ':' and ".."
            // segments all make a path mean something else than it looks like.
            if (path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            if (path.IndexOfAny(new[] { '*', '?' }) >= 0) return false; // Win32 wildcards, never a real path
            // The search starts at index 2 so the drive colon at index 1 passes.
            if (path.IndexOf(':', 2) >= 0) return false;                // NTFS stream or device-namespace spoof
            if (path.Split('\\', '/').Any(p => p == "..")) return false; // C:\safe\..\Windows\System32\cmd.exe lexically passes an "under Windows" test and launches cmd

            var exeName = Path.GetFileName(path);
            // A length of 4 or less is just ".exe", which has no file name.
            if (!exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || exeName.Length <= 4) return false;

            // Validated with backslashes, the way Windows reads them.
            var full = GameDetectorSupport.TrimSeparators(Path.GetFullPath(path.Replace('/', '\\')));
            var folder = Path.GetDirectoryName(full) ?? "";

            // msiexec.exe is only trusted in the two system folders: a copy
            // anywhere else on disk, including one beside a game, is refused.
            var isMsi = exeName.Equals("msiexec.exe", StringComparison.OrdinalIgnoreCase);
            // Both the native and the 32-bit system folders hold a genuine msiexec.
            var inSystemFolder = GameDetectorSupport.SameFolder(folder, Path.Combine(windows, "System32"))
                              || GameDetectorSupport.SameFolder(folder, Path.Combine(windows, "SysWOW64"));

            // This must come before the Windows-folder test, which would otherwise refuse
            // System32's msiexec as well.
            if (isMsi) return inSystemFolder;

            // Nothing that ships with Windows is a game or something to uninstall,
            // whatever its name is made of: a copy that was renamed defeats every
            // name test in this class, and the path is what decides what runs.
            if (GameDetectorSupport.IsUnder(full, windows)) return false;

            // Shells, script hosts and the like never run as an uninstaller.
            return !Refused.Contains(exeName);
        }
        catch (ArgumentException) { return false; }    // invalid path characters or format
        catch (NotSupportedException) { return false; }// a ':' not in a volume designator
        catch (PathTooLongException) { return false; }
    }
}
