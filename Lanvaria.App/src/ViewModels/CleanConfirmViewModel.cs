using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// The beginning of the cleaning flow: shows what would actually happen and gets
/// confirmation. It deletes nothing itself: once confirmed it hands the engine's work
/// back to the caller, which owns the real process. Built around its own copy of the
/// inventory (a Rescan elsewhere can't swap the data out from under the dialog).
/// </summary>
public sealed partial class CleanConfirmViewModel : ObservableObject
{
    private readonly DialogLink _link;
    private readonly IShellActions _shell;
    private bool _syncingPermanent;
    private readonly string? _installRemark;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalText), nameof(ConfirmLabel), nameof(Title), nameof(IntroText),
        nameof(WarningSummary), nameof(HasWarningSummary), nameof(IncompleteListNote), nameof(HasIncompleteListNote))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private CleanPreview _preview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanTogglePermanent))]
    [NotifyCanExecuteChangedFor(nameof(ConfirmCommand))]
    private bool _isRebuilding;

    [ObservableProperty]
    private bool _permanentRequested;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _error;

    public ObservableCollection<ConfirmGroupViewModel> Groups { get; } = new();

    internal CleanConfirmViewModel(
        CleanPreview preview, DialogLink link, IShellActions shell,
        Func<string, Task<bool>> closeProcess, string? installRemark = null)
    {
        _installRemark = installRemark;
        _link = link;
        _shell = shell;
        _preview = preview;
        // The field is written directly, not through the property, so the generated change hook
        // does not fire and construction does not start a rebuild.
        _permanentRequested = preview.Permanent;
        Processes = new ObservableCollection<ProcessRowViewModel>();
        foreach (var name in preview.Selection.ProcessesToClose)
        {
            var row = new ProcessRowViewModel(name, closeProcess);
            // Closing a program removes its row, and the CollectionChanged handler below then
            // refreshes HasProcesses.
            row.Closed += (_, _) => Processes.Remove(row);
            Processes.Add(row);
        }
        Processes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasProcesses));
        BuildGroups();
    }

    /// <summary>
    /// For a plan preview, the plan's title is lowercased to follow "Simulation : ". With no title,
    /// it falls back to "suppression".
    /// </summary>
    public string Title => Preview.Kind switch
    {
        PreviewKind.EmptyRecycleBin => "Simulation : vider la corbeille",
        PreviewKind.TooLargeFollowUp => "Simulation : suppression définitive des éléments trop volumineux",
        PreviewKind.Plan => "Simulation : " + LowerFirst(Preview.Plan?.Title ?? "suppression"),
        _ => "Simulation du nettoyage",
    };

    public string IntroText => "Rien n'a encore été supprimé. Voici exactement ce qui arrivera si tu confirmes.";

    public ObservableCollection<ProcessRowViewModel> Processes { get; }
    public bool HasProcesses => Processes.Count > 0;

    /// <summary>
    /// The plan and empty-bin previews have no permanent choice to offer, so the toggle is hidden
    /// for them.
    /// </summary>
    public bool ShowPermanentOption => Preview.Kind is not PreviewKind.EmptyRecycleBin and not PreviewKind.Plan;

    /// <summary>
    /// Lowers only the first character. An empty title is returned as is, so s[0] is never read.
    /// </summary>
    private static string LowerFirst(string s) => s.Length == 0 ? s : char.ToLower(s[0], Fr.Culture) + s[1..];

    public string? WarningSummary => SummaryFor(Preview);
    public bool HasWarningSummary => WarningSummary is not null;

    // Only items still accepted by the user plan count: a blind spot in the list of
    // installed programs is reported when one of them was scored under it.
    public string? IncompleteListNote => Preview.Plan is { } meta
        && Preview.Selection.UserPlan is { } mp
        && meta.Items.Any(i => i.ScoredUnderIncompleteList
            && mp.Items.Any(x => x.Refusal is null && string.Equals(x.Path, i.Path, StringComparison.OrdinalIgnoreCase)))
        ? "La liste des programmes installés n'a pas pu être lue en entier : résultat moins fiable."
        : null;
    public bool HasIncompleteListNote => IncompleteListNote is not null;

    public static string? SummaryFor(CleanPreview p)
    {
        if (p.Plan is null) return null;
        var kept = p.Selection.UserPlan;
        if (kept is null) return null;
        // Counted among the items the plan still accepts (refused ones are left out).
        var accepted = kept.Items.Where(i => i.Refusal is null)
            .Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Paths are matched case-insensitively, as in every plan lookup in this class. Refused
        // items never count, even if they carry warnings.
        var acceptedItems = p.Plan.Items.Where(i => accepted.Contains(i.Path)).ToList();
        int containsPersonalData = acceptedItems.Count(i => i.MayHoldPersonalData);
        // Items already counted as personal data are excluded here, so each item lands in exactly
        // one count. Example: 3 personal and 2 with warnings only gives "3 <noun>s peuvent
        // contenir des données personnelles ; 2 autres portent un avertissement."
        int atPlan = acceptedItems.Count(i => !i.MayHoldPersonalData && i.Warnings.Count > 0);
        // The plan names its own items, so the sentence fits whatever kind they are.
        var noun = p.Plan.ItemNoun;
        // Uses French grouping of thousands, so 12345 is shown with a space separator instead of a
        // comma.
        string N(int n) => n.ToString("N0", Fr.Culture);
        var pii = containsPersonalData switch
        {
            0 => null,
            1 => $"1 {noun} peut contenir des données personnelles",
            _ => $"{N(containsPersonalData)} {noun}s peuvent contenir des données personnelles",
        };
        if (pii is not null)
        {
            return atPlan == 0
                ? pii + "."
                : pii + (atPlan == 1
                    ? " ; 1 autre porte un avertissement."
                    : $" ; {N(atPlan)} autres portent un avertissement.");
        }
        if (atPlan == 0) return null;
        return atPlan == 1
            ? $"1 {noun} a un avertissement : lis-le avant de confirmer."
            : $"{N(atPlan)} {noun}s ont un avertissement : lis-les avant de confirmer.";
    }

    public bool IsPermanentLocked => Preview.Kind is PreviewKind.TooLargeFollowUp;
    public bool CanTogglePermanent => !IsPermanentLocked && !IsRebuilding;

    /// <summary>The big warning next to the toggle: what irreversible means here.</summary>
    public string PermanentWarning => IsPermanentLocked
        ? "Ces éléments ne tiennent pas dans la corbeille : ils seront supprimés définitivement, sans retour possible."
        : "Sans la corbeille, les fichiers supprimés ne peuvent pas être récupérés. Les règles réservées à la corbeille y restent envoyées, sauf celles en mode administrateur, qui sont alors supprimées définitivement (elles apparaissent dans le groupe « Nettoyés en mode administrateur »).";

    partial void OnPermanentRequestedChanged(bool value)
    {
        // Set only while the finally block below mirrors the rebuilt preview onto the toggle;
        // without this guard that write would start another rebuild.
        if (_syncingPermanent) return;
        _ = RebuildAsync(value);
    }

    /// <summary>
    /// The only route between two computed previews. The task is kept in
    /// <see cref="Rebuilding"/> so it can be awaited.
    /// </summary>
    private Task RebuildAsync(bool permanent)
    {
        // The handle is replaced before the rebuild finishes, so awaiting Rebuilding always waits
        // for the most recent toggle, not an earlier one.
        Rebuilding = RebuildCoreAsync(permanent);
        return Rebuilding;
    }

    /// <summary>
    /// The rebuild in flight: every <c>RebuildAsync</c> call installs its own handle,
    /// so the latest one is always the one awaited.
    /// </summary>
    public Task Rebuilding { get; private set; } = Task.CompletedTask;

    private async Task RebuildCoreAsync(bool permanent)
    {
        // While true, the toggle and the confirm command are disabled. This keeps a confirm from
        // running against a preview that is about to be replaced.
        IsRebuilding = true;
        try
        {
            var rebuilt = await _link.Rebuild(permanent);
            // A null result keeps the previous preview and groups on screen. Only the error
            // message changes.
            if (rebuilt is null)
            {
                Error = "La sélection n'a pas pu être recalculée (une analyse ou un nettoyage est en cours). Ferme ce dialogue et relance la simulation.";
                return;
            }
            Preview = rebuilt;
            BuildGroups();
        }
        finally
        {
            // Mirrors the toggle silently: bypassing OnPermanentRequestedChanged so a
            // rebuild that refused (busy app) or the continuous recompute doesn't feed
            // a rebuild back into itself.
            _syncingPermanent = true;
            // Reads back whatever preview is current. After a refused rebuild the preview is
            // unchanged, so the toggle snaps back to the old value instead of showing an option
            // that was never computed.
            PermanentRequested = Preview.Permanent;
            _syncingPermanent = false;
            IsRebuilding = false;
        }
    }

    public bool HasError => Error is not null;

    // "au moins" when the selection holds a partial item: the figure shown is then
    // a lower bound.
    public string TotalText => "Total : " + (HasPartialItem(Preview) ? "au moins " : "")
        + ByteFormat.Format(Preview.Selection.TotalEstimatedBytes);

    private static bool HasPartialItem(CleanPreview p)
    {
        // A partial item only turns the total into "au moins" while the user plan still accepts
        // it.
        if (p.Plan is null || p.Selection.UserPlan is null) return false;
        return p.Plan.Items.Any(i => i.IsPartial && p.Selection.UserPlan.Items.Any(x =>
            x.Refusal is null && string.Equals(x.Path, i.Path, StringComparison.OrdinalIgnoreCase)));
    }

    public string ConfirmLabel => LabelFor(Preview);

    /// <summary>
    /// One sentence for the confirm button: where the selection goes (the bin or a
    /// permanent deletion), or the plain total when both apply.
    /// </summary>
    public static string LabelFor(CleanPreview p)
    {
        if (p.Plan is { } meta)
        {
            // Plan previews are always labelled as going to the bin, using RecycleBytes. Zero
            // accepted items gives the "nothing to recycle" label.
            var kept = p.Selection.UserPlan?.Items.Count(i => i.Refusal is null) ?? 0;
            if (kept == 0) return "Rien à mettre à la corbeille";
            var noun = kept > 1 ? meta.ItemNoun + "s" : meta.ItemNoun;
            return $"Mettre {kept.ToString("N0", Fr.Culture)} {noun} ({(HasPartialItem(p) ? "au moins " : "")}{ByteFormat.Format(p.RecycleBytes)}) à la corbeille";
        }
        if (!p.HasWork) return "Rien à nettoyer";
        var recycled = p.RecycleBytes;
        var permanent = p.PermanentBytes;
        // A recycle plan counts even at 0 bytes. When both destinations apply, the label falls
        // back to the selection's total.
        bool hasRecycle = recycled > 0 || p.Selection.UserPlan is { Method: DeleteMethod.RecycleBin }
            || p.Selection.UserPlanRecycleOnly is not null;
        bool hasPermanent = permanent > 0 || p.Selection.UserPlan is { Method: DeleteMethod.Permanent }
            || p.Selection.AdminRequest is not null || p.Selection.RecycleBinDrives.Count > 0;
        if (hasRecycle && !hasPermanent) return $"Mettre {ByteFormat.Format(recycled)} à la corbeille";
        if (hasPermanent && !hasRecycle) return $"Supprimer définitivement {ByteFormat.Format(permanent)}";
        return $"Nettoyer {ByteFormat.Format(p.Selection.TotalEstimatedBytes)}";
    }

    /// <summary>True once the engine's work has been handed off (the app runs it now).</summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>
    /// The running cleaning pass, complete or aborted mid-way: the view keeps the
    /// dialog open while it runs (and shows the outcome afterwards) rather than
    /// closing at once into a wait with nothing on screen.
    /// </summary>
    public Task<CleanOutcome>? Execution { get; private set; }

    /// <summary>Ferme le dialogue ; le booléen dit s'il a été confirmé.</summary>
    public event EventHandler<bool>? CloseRequested;

    private bool CanConfirm() => Preview.HasWork && !IsRebuilding && !IsConfirmed;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private void Confirm()
    {
        // Checked again because the command can be invoked without a fresh CanExecute query.
        if (!CanConfirm()) return; // CommandManager can re-query a disabled command on a stray SetCanExecute call
        var attempt = _link.Confirm();
        // No execution means nothing was handed off. The dialog stays open with the error, and
        // IsConfirmed stays false so the user can retry or cancel.
        if (attempt.Execution is null)
        {
            // The selection's content no longer fits: already explained (and rebuilt
            // on the inventory behind this dialog).
            Error = attempt.Error;
            return;
        }
        Execution = attempt.Execution;
        // IsConfirmed is not observable, so it is set before the explicit notify. That way
        // CanConfirm already reads false when the button re-queries it.
        IsConfirmed = true;
        ConfirmCommand.NotifyCanExecuteChanged();
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // After a confirm, the work belongs to the caller, so it is not discarded. Cancelling then
        // only closes the dialog.
        if (!IsConfirmed) _link.Discard();
        CloseRequested?.Invoke(this, false);
    }

    [RelayCommand]
    private void Copy(string? command)
    {
        if (string.IsNullOrEmpty(command)) return;
        try { _shell.CopyPath(command); }
        catch (Exception)
        {
            // Clipboard busy (another app holds it, RDP/Citrix/clipboard managers) or a
            // transient sharing error: report it like the rest rather than crashing the
            // click handler.
            Error = "Le presse-papiers est occupé : réessaie dans un instant.";
        }
    }

    /// <summary>
    /// The preview grouped by what happens to each entry: one row per selected entry
    /// (path + size + details). Groups in this order: Envoyés à la corbeille, Supprimés
    /// définitivement, Nettoyés en mode administrateur, Corbeille vidée, À faire toi-même,
    /// Laissés de côté, À savoir. Empty groups are not shown.
    /// </summary>
    private void BuildGroups()
    {
        // Cleared first, so a rebuilt preview replaces the old rows instead of appending to them.
        Groups.Clear();
        var sel = Preview.Selection;
        var findings = Preview.Findings;

        // "Envoyés à la corbeille": the user-plan's Recycle entries, plus the entries
        // that always go to the bin whatever the chosen method.
        var recyclable = new List<ConfirmRow>();
        long recycledTotal = 0;
        // Only the user plan gets the plan metadata, which lets archive parts collapse into one
        // row. The recycle-only plan is listed item by item.
        if (sel.UserPlan is { Method: DeleteMethod.RecycleBin } plan)
            AddPlan(plan, recyclable, ref recycledTotal, Preview.Plan);
        if (sel.UserPlanRecycleOnly is { } small)
            AddPlan(small, recyclable, ref recycledTotal);
        if (recyclable.Count > 0)
        {
            var groupTitle = Preview.Plan?.RecycleTitle ?? "Envoyés à la corbeille";
            var groupWhy = Preview.Plan?.RecycleExplanation
                ?? "Récupérable depuis la corbeille tant que tu ne la vides pas. L'espace n'est libéré qu'une fois la corbeille vidée.";
            Groups.Add(new ConfirmGroupViewModel(ConfirmGroupKind.Do, groupTitle, groupWhy, recyclable,
                recycledTotal, null, Preview.Plan is not null, Preview.Plan?.ItemNoun, sel.UserPlan?.Items.Count(i => i.Refusal is null), SetSuffix(Preview)));
        }

        // "Supprimés définitivement": the user-plan's Permanent entries.
        if (sel.UserPlan is { Method: DeleteMethod.Permanent } permanentPlan)
        {
            var rows = new List<ConfirmRow>();
            long total = 0;
            AddPlan(permanentPlan, rows, ref total);
            if (rows.Count > 0) Groups.Add(new ConfirmGroupViewModel(ConfirmGroupKind.Do, "Supprimés définitivement",
                "Sans passer par la corbeille : ces fichiers ne pourront pas être récupérés.",
                rows, total, null));
        }

        // Admin-cleanup entries: always removed permanently. Each row is marked with a
        // shield, and the rules included only because the permanent option is checked
        // are named under the group.
        if (sel.AdminRequest is { } admin && admin.Items is { Count: > 0 } adminSpec)
        {
            var rows = adminSpec.Select(i => new ConfirmRow(i.Path, ByteFormat.Format(i.SizeOnDisk),
                null, null, IsPath: true)).ToList();
            var affected = new List<string>();
            if (admin.RequiresExplicitPermanentRuleIds.Count > 0)
                affected.Add("Inclus parce que tu as coché « Supprimer définitivement » : "
                    + string.Join(", ", admin.RequiresExplicitPermanentRuleIds.Select(id => findings.FirstOrDefault(f => f.Rule.Id == id)?.Rule.Name ?? id)) + ".");
            var adminNote = _installRemark is null ? null : new[] { _installRemark };
            Groups.Add(new ConfirmGroupViewModel(ConfirmGroupKind.Do, "Nettoyés en mode administrateur, suppression définitive",
                "Windows te demandera une confirmation (contrôle de compte d'utilisateur), une seule fois. Ces éléments sont supprimés définitivement, sans passer par la corbeille. Lanvaria recalcule ces chemins à partir de ses règles intégrées avant de supprimer.",
                rows, admin.EstimatedBytes, affected, warnings: adminNote));
        }

        // "Corbeille vidée": recycle bins, by drive.
        if (sel.RecycleBinDrives.Count > 0)
        {
            var bins = findings.Where(f => f.Rule.Mode == RuleMode.RecycleBin).SelectMany(f => f.Targets).ToList();
            var rows = new List<ConfirmRow>();
            long total = 0;
            foreach (var drive in sel.RecycleBinDrives)
            {
                // A drive with no matching recycle-bin finding shows a size of 0.
                var size = bins.FirstOrDefault(b => string.Equals(b.Path, drive, StringComparison.OrdinalIgnoreCase))?.SizeOnDisk ?? 0;
                total = Saturating.Add(total, size);
                rows.Add(new ConfirmRow($"Corbeille de {drive}", ByteFormat.Format(size), null, null));
            }
            Groups.Add(new ConfirmGroupViewModel(ConfirmGroupKind.RecycleBin, "Corbeille vidée",
                "Irréversible : tout ce qu'elle contient au moment du nettoyage est définitivement perdu. La taille indiquée est celle de la dernière analyse.",
                rows, total, new[] { "La corbeille est vidée avant le reste : ce qui est envoyé à la corbeille ci-dessus reste récupérable." }));
        }

        // "À faire toi-même": info_only, which the engine never runs.
        if (sel.InfoOnly.Count > 0)
        {
            var rows = sel.InfoOnly.Select(f => new ConfirmRow(f.Rule.Name,
                // An empty finding shows no size rather than "0 o".
                f.IsEmpty ? null : ByteFormat.Format(f.SizeOnDisk), f.Rule.Description, f.Rule.OfficialCommand)).ToList();
            Groups.Add(new ConfirmGroupViewModel(ConfirmGroupKind.DoItYourself, "À faire toi-même",
                "Lanvaria ne lance jamais ces commandes à ta place : copie-les et exécute-les toi-même si tu le souhaites.",
                rows, 0, null));
        }

        // "Laissés de côté": what the selection refused. Without this group a selection
        // that is nothing but refusals would show no group at all.
        if (Preview.LeftOut.Count > 0)
        {
            var hiddenRows = Preview.LeftOut.Select(n => new ConfirmRow(n.Text, null, n.Hint, null)).ToList();
            Groups.Add(Preview.Plan is null
                ? new ConfirmGroupViewModel(ConfirmGroupKind.LeftOut, "Laissés de côté",
                    "Rien de ceci ne sera touché (sauf ce qui demande l'option définitive, si tu la coches).",
                    hiddenRows, 0, null)
                : new ConfirmGroupViewModel(ConfirmGroupKind.LeftOut, "Laissés de côté",
                    "Rien de ceci ne sera touché : chaque ligne dit pourquoi.", hiddenRows, 0, null,
                    itemNoun: Preview.Plan.ItemNoun));
        }

        if (Preview.Remarks.Count > 0)
            Groups.Add(new ConfirmGroupViewModel(ConfirmGroupKind.Remarks, "À savoir",
                "Ces chemins sont bien nettoyés, mais autrement qu'on pourrait le croire ; rien n'est écarté ici.",
                Preview.Remarks.Select(n => new ConfirmRow(n, null, null, null)).ToList(), 0, null));

        // Changes to the collection raise no property change for HasGroups, so it is raised here
        // once all groups are in place.
        OnPropertyChanged(nameof(HasGroups));
    }

    public bool HasGroups => Groups.Count > 0;

    /// <summary>The " (N jeux d'archives)" the "Envoyés à la corbeille" group title carries.</summary>
    private static string? SetSuffix(CleanPreview p)
    {
        if (p.Plan is null || p.Selection.UserPlan is null) return null;
        var accepted = p.Selection.UserPlan.Items.Where(i => i.Refusal is null)
            .Select(i => i.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A set is counted only when at least two accepted parts share a group. Example: groups
        // "a" (two parts) and "b" (one part) give " (1 jeu d'archives)".
        var sets = p.Plan.Items
            .Where(i => i.Group is not null && accepted.Contains(i.Path))
            .GroupBy(i => i.Group!, StringComparer.OrdinalIgnoreCase)
            .Count(g => g.Count() > 1);
        return sets switch
        {
            0 => null,
            1 => " (1 jeu d'archives)",
            _ => " (" + sets.ToString("N0", Fr.Culture) + " jeux d'archives)",
        };
    }

    private static void AddPlan(CleanPlan plan, List<ConfirmRow> rows, ref long total, PlanSpec? request = null)
    {
        // Each archive group is listed once, whatever the number of its parts.
        var headed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in plan.Items.Where(i => i.Refusal is null))
        {
            // Every accepted item counts in the group's total, whichever way its row is shown.
            total = Saturating.Add(total, item.SizeOnDisk);
            var meta = request?.Items.FirstOrDefault(x => string.Equals(x.Path, item.Path, StringComparison.OrdinalIgnoreCase));
            if (meta?.Group is { } group)
            {
                // One part of an archive group: the group's row stands for all its
                // parts, which are not listed on their own.
                if (headed.Add(group))
                {
                    // The request cannot be null here, because meta was found in it. Only accepted
                    // parts whose path belongs to this group are gathered. Example: parts of 2 GB
                    // and 1 GB give one row showing 3 GB.
                    var parts = plan.Items
                        .Where(x => x.Refusal is null
                            && request!.Items.Any(m => m.Group is { } g
                                && string.Equals(g, group, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(m.Path, x.Path, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    var groupBytes = Saturating.Sum(parts.Select(x => x.SizeOnDisk));
                    // The count is shown only for groups of two or more. The secondary text then
                    // reads like "3 parties · <plan label>", and any empty piece is dropped.
                    var countNote = parts.Count > 1 ? parts.Count.ToString("N0", Fr.Culture) + " parties" : null;
                    var secondary = string.Join(" · ", new[] { countNote, meta.Secondary }
                        .Where(s => !string.IsNullOrEmpty(s)));
                    rows.Add(new ConfirmRow(group, ByteFormat.Format(groupBytes),
                        secondary.Length == 0 ? null : secondary, null, IsPath: true, RowWarnings: meta.Warnings));
                }
                continue;
            }
            if (meta is null)
            {
                // An item without plan metadata shows its own path. "contenu du dossier" marks an
                // item that removes only the folder's contents.
                rows.Add(new ConfirmRow(item.Path, ByteFormat.Format(item.SizeOnDisk),
                    item.ContentsOnly ? "contenu du dossier" : null, null, IsPath: true));
            }
            else
            {
                // The secondary line is the plan's own label for the item, with its
                // warnings; a partial item's size is a lower bound.
                rows.Add(new ConfirmRow(item.Path,
                    (meta.IsPartial ? "au moins " : "") + ByteFormat.Format(item.SizeOnDisk),
                    meta.Secondary, null, IsPath: true, RowWarnings: meta.Warnings));
            }
        }
    }
}
