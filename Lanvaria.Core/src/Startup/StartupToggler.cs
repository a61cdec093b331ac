/*
 * Reversibly enables or disables a startup entry by writing only its StartupApproved value. Set
 * handles entries from a StartupEntry and returns RequiresAdmin for machine-wide sources, which go
 * through ApplyElevated with a StartupToggleRequest instead. Both paths end in Apply with a
 * predicate that compares the current command's fingerprint to the one the caller saw. Apply reads
 * the command and current state, skips the write when nothing changes, writes, re-reads to
 * confirm, and returns a StartupChange. Read and write failures come back as Failed results
 * instead of exceptions.
 */
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Bascule réversible d'une entrée de démarrage (docs/startup-rules.md, « contrat de bascule »).
/// N'écrit que la valeur StartupApproved de l'entrée — les valeurs Run et les fichiers des dossiers
/// Démarrage ne sont jamais touchés par Lanvaria.
///
/// Avant l'écriture, l'empreinte de la commande actuelle doit correspondre à celle affichée ; après
/// l'écriture, l'état est relu et comparé à l'état demandé.
///
/// Les entrées communes à tous les utilisateurs passent par <see cref="ApplyElevated"/> (mode administrateur).
/// </summary>
public sealed class StartupToggler
{
    /// <summary>
    /// The only writer; every read before and after the write goes through _reg.
    /// </summary>
    private readonly IRegistryWriter _machine;
    private readonly IRegistryReader _reg;
    private readonly IStartupFiles _files;

    public const string Gone = "entrée disparue : elle a été retirée ou renommée depuis la lecture. Actualise la liste.";
    public const string Changed = "l'entrée a changé depuis l'affichage : actualise la liste avant de la changer.";
    public const string OddFileName = "Nom de fichier inhabituel (point ou espace final, nom court…) : Lanvaria ne le change pas.";
    public const string TaskSchedulerHint = "Les tâches planifiées se gèrent dans le Planificateur de tâches (bouton « Ouvrir le Planificateur de tâches »).";

    /// <summary>
    /// Injectable clock; one reading is put in the written value and in the returned change.
    /// </summary>
    private readonly Func<DateTime> _now;

    public StartupToggler(IRegistryWriter writer, IRegistryReader reg, IStartupFiles files, Func<DateTime>? utcNow = null)
    {
        _machine = writer;
        _reg = reg;
        _files = files;
        _now = utcNow ?? (() => DateTime.UtcNow);
    }

    public ToggleResult Set(StartupEntry entry, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Scheduled tasks are checked first so they get the Task Scheduler hint instead of the
        // generic refusal.
        if (entry.Source == StartupSource.TachePlanifiee)
            return ToggleResult.NotToggleable(TaskSchedulerHint);
        if (!entry.CanToggle)
            return ToggleResult.NotToggleable("Cette entrée ne peut pas être changée par Lanvaria.");
        // Les entrées communes à tous les utilisateurs demandent le mode administrateur (ApplyElevated).
        if (!StartupApproved.TryApprovedLocation(entry.Source, out _, out _))
            return ToggleResult.NotToggleable("Source de démarrage inconnue.");
        // Machine-wide entries are refused here before any hash check; the caller must elevate and
        // use ApplyElevated.
        if (StartupApproved.IsMachineSource(entry.Source))
            return ToggleResult.RequiresAdmin;
        // A missing or malformed fingerprint is reported as Changed so the caller refreshes the
        // list.
        if (!StartupToggleRequest.IsHash(entry.Identity))
            return ToggleResult.Failed(Changed);
        var seen = entry.Identity!;
        return Apply(entry.Source, entry.Name, enabled, current => StartupToggleRequest.HashMatches(current, seen));
    }

    public ToggleResult ApplyElevated(StartupToggleRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The reverse of Set: only machine-wide sources are accepted in elevated mode.
        if (!StartupApproved.IsMachineSource(request.Source))
            return ToggleResult.NotToggleable("Seules les entrées communes à tous les utilisateurs passent par le mode administrateur.");
        if (!StartupToggleRequest.IsHash(request.CommandSha256))
            return ToggleResult.Failed("Empreinte de commande absente ou invalide.");
        return Apply(request.Source, request.Name, request.Enabled,
            current => StartupToggleRequest.HashMatches(current, request.CommandSha256));
    }

    private ToggleResult Apply(StartupSource source, string name, bool enabled, Func<string, bool> sameIdentity)
    {
        // Names must be non-blank, at most 260 characters and contain no NUL.
        if (!IsValidName(name)) return ToggleResult.Failed("Nom d'entrée invalide.");
        if (!StartupApproved.TryApprovedLocation(source, out var scope, out var subKey))
            return ToggleResult.NotToggleable("Source de démarrage inconnue.");

        string command;
        bool wasOn;
        DateTime when;
        // Garde-fou d'écriture (docs/startup-rules.md) : un nom de fichier inhabituel (point ou espace final,
        // nom court 8.3) peut désigner un autre fichier pour Windows → on ne change RIEN.
        if ((source is StartupSource.DossierUtilisateur or StartupSource.DossierCommun)
            && !StartupCommands.IsPlainFolderFileName(name)) return ToggleResult.Failed(OddFileName);
        // Existence, fingerprint and current state are all read before anything is written.
        try
        {
            var current = Current(source, name);
            if (current is null) return ToggleResult.Failed(Gone);
            if (!sameIdentity(current.Value.Digest)) return ToggleResult.Failed(Changed);
            command = current.Value.Command;
            // A value that is not binary becomes null through the cast and is passed to IsEnabled
            // like that.
            wasOn = StartupApproved.IsEnabled(_reg.GetValue(scope, subKey, name) as byte[]);
        }
        catch (Exception ex) { return ToggleResult.Failed("Lecture impossible : " + ex.Message); }
        // When the state already matches, nothing is written and no StartupChange is returned.
        if (wasOn == enabled) return ToggleResult.Ok(null);

        when = _now();
        try { _machine.SetStartupApproved(scope, subKey, name, StartupApproved.Build(enabled, when)); }
        catch (Exception ex) { return ToggleResult.Failed("Écriture refusée : " + ex.Message); }

        // The state is read back after the write; a mismatch is reported as a failure even though
        // the write was accepted.
        try { wasOn = StartupApproved.IsEnabled(_reg.GetValue(scope, subKey, name) as byte[]); }
        catch (Exception ex) { return ToggleResult.Failed("Vérification impossible : " + ex.Message); }
        if (wasOn != enabled)
            return ToggleResult.Failed("Vérification : l'état relu ne correspond pas à l'état demandé.");

        // The previous state is recorded as !enabled, which holds because a no-op returned
        // earlier. Local times are converted to UTC; an Unspecified time is only relabelled, so an
        // injected clock returning 10:00 Unspecified is recorded as 10:00 UTC.
        return ToggleResult.Ok(new StartupChange(source, name, command,
            !enabled, enabled, when.Kind == DateTimeKind.Local ? when.ToUniversalTime()
                : DateTime.SpecifyKind(when, DateTimeKind.Utc)));
    }

    private (string Digest, string Command)? Current(StartupSource source, string name)
    {
        // Run value names are matched case-insensitively, and the stored spelling is used for the
        // read.
        if (StartupApproved.TryRunLocation(source, out var scope))
        {
            var valueName = _reg.ValueNames(scope, "Software\\Microsoft\\Windows\\CurrentVersion\\Run").FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(valueName) || StartupCommands.RunValue(_reg, scope, valueName) is not { } runValue)
                return null;
            var (command, digest) = runValue;
            return (digest, StartupCommands.Run(command));
        }
        // Sources other than the two startup folders get a null folder and therefore report the
        // entry as gone.
        var folder = source == StartupSource.DossierUtilisateur ? _files.UserStartupFolder
            : source == StartupSource.DossierCommun ? _files.CommonStartupFolder : null;
        if (string.IsNullOrWhiteSpace(folder) || !StartupCommands.IsPlainFolderFileName(name)) return null;
        var stored = _files.ListFiles(folder).FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        // The stored spelling can differ in case from the requested name, so it is checked again
        // before its identity is computed.
        if (stored is null || !StartupCommands.IsPlainFolderFileName(stored)) return null;
        return (StartupCommands.FolderIdentity(_files, folder, stored),
            StartupCommands.Folder(_files, folder, stored, out _, out _));
    }

    internal static bool IsValidName(string name)
        => !string.IsNullOrWhiteSpace(name) && name.Length <= 260 && !name.Contains('\0');

}
