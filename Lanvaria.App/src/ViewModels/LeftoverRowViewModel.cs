using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Controls;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.History;
using Lanvaria.Core.Software;

namespace Lanvaria.App.ViewModels;

/// <summary>Order of the same candidates in Résidus. Selection and the warning are about the
/// folder, not the sort.</summary>
public sealed record LeftoverSortOption(LeftoverSort Value, string Label)
{
    /// <summary>
    /// A control with no template shows the label rather than the record's generated text.
    /// </summary>
    public override string ToString() => Label;
}

public sealed partial class LeftoverRowViewModel : ObservableObject
{
    /// <summary>Read on the row in prose as well as colour: colour alone carries nothing for
    /// anyone who cannot see it.</summary>
    public const string DoItYourselfBadge = "à supprimer toi-même";

    /// <summary>Why the checkbox is absent, in prose, for the same reason.</summary>
    public const string DoItYourselfText = "Lanvaria ne supprime pas ce dossier : en mode administrateur il ne pourrait pas l'envoyer à la " +
                                            "corbeille. Ouvre-le dans l'Explorateur et supprime-le toi-même si tu es sûr.";

    /// <summary>The sentence over a selected row whose confidence or warnings have changed
    /// since it was ticked.</summary>
    public const string ChangedText = "A changé depuis ta sélection (confiance ou avertissement) : vérifie-le avant de le recocher.";

    private const int NamesShown = 12;

    private readonly LeftoversViewModel _owner;
    private bool _explained;

    public LeftoverRowViewModel(OrphanCandidate candidate, FolderInfo? folder, LeftoversViewModel owner, DateTime nowUtc)
    {
        Candidate = candidate;
        Folder = folder;
        _owner = owner;

        // Trimming the trailing backslash keeps GetFileName from returning an empty name for a
        // path ending in a separator.
        Name = System.IO.Path.GetFileName(candidate.Path.TrimEnd('\\'));
        IsPartial = folder?.IsIncompletelyRead == true;
        ModifiedText = folder is null ? "" : Modified(folder.LastWriteUtc, nowUtc);

        Reasons = new ObservableCollection<string>(candidate.Reasons);

        var names = folder?.TopLevelNames ?? [];
        // With no names, HasNames is false. With 15 names, the first 12 are joined and "… (+3)"
        // follows.
        NamesText = names.Count == 0
            ? null
            : string.Join(", ", names.Take(NamesShown)) + (names.Count > NamesShown ? $"… (+{Fr.Count(names.Count - NamesShown)})" : "");
    }

    public OrphanCandidate Candidate { get; }

    public FolderInfo? Folder { get; }

    public string Path => Candidate.Path;

    public string Name { get; }

    public long Size => Candidate.SizeOnDisk;

    /// <summary>The folder could not be read in full: its size is only a floor.</summary>
    public bool IsPartial { get; }

    /// <summary>A partly read folder shows the size already counted, prefixed with "au moins".</summary>
    public string SizeText => (IsPartial ? "au moins " : "") + ByteFormat.Format(Size);

    public int Confidence => Candidate.Confidence;

    public string ConfidenceLabel => Candidate.Label;

    /// <summary>
    /// A score of 70 or more is High, 40 to 69 is ToCheck, and anything lower is Doubtful.
    /// </summary>
    public ConfidenceLevel Level => Confidence switch
    {
        >= 70 => ConfidenceLevel.High,
        >= 40 => ConfidenceLevel.ToCheck,
        _ => ConfidenceLevel.Doubtful,
    };

    /// <summary>Said in prose right on the row, under a screen reader and in colourblind mode
    /// too: the score is never carried by colour alone.</summary>
    public string ConfidenceText => $"Confiance {Confidence} · {ConfidenceLabel}";

    /// <summary>Critical stays Critical; every other candidate is shown as Care.</summary>
    public RiskLevel Risk => Candidate.Risk == RiskLevel.Risky ? RiskLevel.Risky : RiskLevel.Decide;

    /// <summary>Machine-wide when deleting needs admin rights, or when the folder is not under
    /// AppData.</summary>
    public bool IsMachineWide => Candidate.RequiresAdminToDelete || !FolderLocations.IsAppData(Candidate.Location);

    /// <summary>Machine-wide rows are shown, but have no checkbox.</summary>
    public bool CanSelect => !IsMachineWide;

    /// <summary>An InstallShield remnant names the product it was left by, read from Setup.ini,
    /// or says it is unknown.</summary>
    public bool IsInstallShield => string.Equals(Candidate.Location, "InstallShield", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The null-forgiving on Folder relies on the previous test, since a non-blank ProductName
    /// implies Folder is not null.
    /// </summary>
    public string? ProductText => IsInstallShield
        ? "Programme d'origine : " + (string.IsNullOrWhiteSpace(Folder?.ProductName) ? "inconnu (Setup.ini illisible ou absent)" : Folder!.ProductName)
        : null;

    public string ModifiedText { get; }

    /// <summary>The label and the warnings behind the row, to notice when either changes.</summary>
    internal string Signature => ConfidenceLabel + "|" + string.Join("|", Candidate.Warnings);

    /// <summary>The incomplete-list warning is about the whole survey, not this folder: it is
    /// left out of the list shown, and HasWarnings falls with it.</summary>
    public IReadOnlyList<string> Warnings => [.. Candidate.Warnings
        .Where(w => w != CandidateScorer.IncompleteListWarning)];

    /// <summary>
    /// This reads the raw warnings, because the Warnings property already drops the incomplete-list
    /// warning.
    /// </summary>
    public bool ScoredUnderIncompleteList => Candidate.Warnings.Contains(CandidateScorer.IncompleteListWarning);

    public bool HasWarnings => Warnings.Count > 0;

    public ObservableCollection<string> Reasons { get; }

    public string? NamesText { get; }

    public bool HasNames => NamesText is not null;

    public bool IsSelected
    {
        // The tick is kept by the owner, not the row, so a row rebuilt for the same folder shows
        // the owner's current state.
        get => _owner.IsTicked(this);
        set
        {
            _owner.SetTicked(this, value);
            // Raised after the owner has recorded the value, so the binding reads back whatever
            // the owner kept.
            OnPropertyChanged();
        }
    }

    [ObservableProperty] private bool _changedSinceSelection;

    public string CheckboxName => $"Sélectionner {Name}, {SizeText}, {ConfidenceLabel}";

    public string DetailName => "Détails de " + Name;

    /// <summary>Read in one go for the row.</summary>
    public string AccessibleName => $"{Name}, {SizeText}, {ConfidenceLabel}, {RiskBadge.LabelFor(Risk)}" +
        (IsMachineWide ? ", à supprimer toi-même" : "") +
        (HasWarnings ? ". " + string.Join(" ", Warnings) : "");

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    [ObservableProperty] private bool _isExpanded;

    partial void OnIsExpandedChanged(bool value)
    {
        // Only the first expansion fetches an explanation. Collapsing, and every later expansion,
        // changes nothing.
        if (!value || _explained)
        {
            return;
        }

        // The flag is set before asking, so a null answer is not requested again on the next
        // expansion.
        _explained = true;

        // The check keeps the explanation from being added twice if the candidate's reasons
        // already contain it. Inserting at index 0 puts it above those reasons.
        if (_owner.Explain(Path) is { } explanation && !Reasons.Contains(explanation.Message))
        {
            Reasons.Insert(0, explanation.Message);
        }
    }

    [RelayCommand]
    private void OpenInExplorer() => _owner.OpenInExplorer(Path);

    [RelayCommand]
    private void CopyPath() => _owner.CopyPath(Path);

    [RelayCommand]
    private Task ExcludeAsync() => _owner.ExcludeAsync(this);

    /// <summary>
    /// Lets the owner push a tick change it made itself, since the row holds no field that would
    /// notify.
    /// </summary>
    internal void RefreshSelection() => OnPropertyChanged(nameof(IsSelected));

    /// <summary>How long ago, in words.</summary>
    public static string Modified(DateTime lastWriteUtc, DateTime nowUtc)
    {
        // Floor keeps a partial day on the earlier side, and a last write in the future gives a
        // negative count that still reads "today". For example, 45 days gives "1 mois", 400 gives
        // "1 an" and 800 gives "2 ans".
        var days = (int)Math.Floor((nowUtc - lastWriteUtc).TotalDays);

        return days <= 0 ? "modifié aujourd'hui"
            : days == 1 ? "modifié hier"
            : days < 30 ? "modifié il y a " + days + " jours"
            : days < 365 ? "modifié il y a " + Math.Max(1, days / 30) + " mois"
            : days / 365 == 1 ? "modifié il y a 1 an"
            : "modifié il y a " + days / 365 + " ans";
    }
}

/// <summary>A heading over the Résidus list that can be collapsed; collapsing hides its rows.</summary>
public sealed partial class LeftoverSectionViewModel : ObservableObject
{
    public const string ProfileTitle = "Dans ton profil, supprimables vers la corbeille";

    public const string MachineTitle = "Sur le PC, à supprimer toi-même";

    public const string ProfileExplanation =
        "Coche les dossiers à supprimer après les avoir vérifiés : ils partent entiers à la corbeille, d'où tu peux les récupérer.";

    public const string MachineExplanation =
        "Lanvaria ne supprime pas ces dossiers : en mode administrateur il ne pourrait pas les envoyer à la corbeille. Ouvre-les dans l'Explorateur et supprime-les toi-même si tu es sûr.";

    private readonly Action _onToggled;

    public LeftoverSectionViewModel(bool machine, IReadOnlyList<LeftoverRowViewModel> rows, Action onToggled,
        bool expanded = true)
    {
        IsMachine = machine;
        Rows = rows;
        _onToggled = onToggled;
        // The field is set directly, so building the section raises no change notification.
        _isExpanded = expanded;

        Subtotal = Saturating.Sum(rows.Select(r => r.Size));
    }

    public bool IsMachine { get; }

    public string Title => IsMachine ? MachineTitle : ProfileTitle;

    public string Explanation => IsMachine ? MachineExplanation : ProfileExplanation;

    public IReadOnlyList<LeftoverRowViewModel> Rows { get; }

    public long Subtotal { get; }

    /// <summary>
    /// A single partly read row makes the whole subtotal a floor.
    /// </summary>
    public string SubtotalText => (Rows.Any(r => r.IsPartial) ? "au moins " : "") + ByteFormat.Format(Subtotal);

    /// <summary>
    /// Only counts above one take the plural, so 0 and 1 both read "dossier".
    /// </summary>
    public string CountText => Fr.Count(Rows.Count) + (Rows.Count > 1 ? " dossiers" : " dossier");

    /// <summary>Read as one unit: the heading carries the count and the subtotal the visible rows
    /// do not repeat, and the title already names the safety group.</summary>
    public string HeaderName => $"{Title}, {CountText}, {SubtotalText}";

    [ObservableProperty] private bool _isExpanded;

    [RelayCommand]
    private void Toggle()
    {
        IsExpanded = !IsExpanded;
        // The callback runs after IsExpanded is flipped, so the owner sees the new state.
        _onToggled();
    }
}
