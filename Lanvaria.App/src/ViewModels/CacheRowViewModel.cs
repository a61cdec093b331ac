using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Controls;
using Lanvaria.App.Services;
using Lanvaria.Core.Caches;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>Le total d'une catégorie de risque.</summary>
public sealed partial class RiskTotalViewModel : ObservableObject
{
    /// <summary>En bon français dans les annonces de lecteur d'écran : « Risque faible », pas
    /// l'identifiant du modèle.</summary>
    public RiskLevel Level { get; }

    public string AccessibleText => $"{RiskBadge.LabelFor(Level)} : {Text}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleText))]
    private string _text = "0 o";

    public RiskTotalViewModel(RiskLevel level)
    {
        Level = level;
    }
}

/// <summary>Ligne d'un dossier cible, déjà mise en forme pour l'affichage.</summary>
public sealed record CacheTargetRow(
    string Path,
    string Display,
    string SizeText,
    bool AccessDenied,
    string? Refusal,
    bool Unreadable,
    bool RuleRequiresAdmin)
{
    /// <summary>Ce dossier a été refusé par le noyau et écarté du nettoyage (<see cref="Refusal"/>).</summary>
    public bool IsRefused => Refusal is not null;
    /// <summary>
    /// Null when not refused, so nothing is displayed.
    /// </summary>
    public string? RefusalText => Refusal is not null ? $"ignoré : {Refusal}" : null;

    /// <summary>«admin requis» : l'accès a été refusé et la règle demande les droits admin. Un dossier
    /// refusé sans que la règle demande ces droits prend «inaccessible» (<see cref="ShowsInaccessible"/>).</summary>
    public bool ShowsAdmin => AccessDenied && RuleRequiresAdmin;

    /// <summary>
    /// Exclusive with ShowsAdmin. Neither is true when access was not denied.
    /// </summary>
    public bool ShowsInaccessible => AccessDenied && !RuleRequiresAdmin;

    public override string ToString() => $"{Display}, {SizeText}";
}

public sealed partial class CacheRowViewModel : ObservableObject
{
    private readonly CleaningSession _session;
    private readonly IShellActions _shell;
    private readonly Action<string> _onError;

    public CacheRowViewModel(CacheFinding finding, CleaningSession session, IShellActions shell, Action<string> onError)
    {
        Finding = finding;
        _session = session;
        _shell = shell;
        _onError = onError;

        var rule = finding.Rule;
        // Risk, size and emptiness are computed once here. Refresh re-raises only selection state,
        // so these stay as they were at scan time.
        Risk = CleaningSession.EffectiveRisk(finding);
        Size = CleaningSession.Size(finding);
        // La corbeille est vide ou non selon son propre contenu, pas selon le parcours des dossiers.
        var bin = rule.Mode == RuleMode.RecycleBin;
        IsEmpty = bin ? !CleaningSession.HasBinContent(finding) : finding.IsEmpty;

        Targets = finding.Targets.Select(t =>
        {
            // La corbeille s'affiche comme «Corbeille de C:\», que l'utilisateur reconnaît.
            // <see cref="CacheTargetRow.Path"/>, lui, reste le vrai : copier et ouvrir dans l'Explorateur
            // ne doivent rien perdre de ce que l'app a trouvé.
            string display = bin ? $"Corbeille de {t.Path}" : t.Path;
            // An unreadable folder shows "illisible" instead of a size that would read as 0.
            string size = t.Unreadable ? "illisible" : ByteFormat.Format(t.SizeOnDisk);
            // The rule's admin flag is copied into each target so the row can pick its own badge.
            return new CacheTargetRow(t.Path, display, size, t.AccessDenied, t.Refusal, t.Unreadable, rule.RequiresAdmin);
        }).ToList();

        // Les noms sont repris au moment de l'analyse : si le processus a filé depuis,
        // la liste peut arriver déjà vide. C'est l'état normal, pas une anomalie.
        foreach (var display in finding.RunningProcesses)
        {
            ProcessRowViewModel row = new(display, _session.CloseProcessAsync);
            // Each row removes itself from Processes once it reports Closed. The collection change
            // then re-raises HasProcesses, so the panel folds away when the last process is gone.
            row.Closed += (_, _) => Processes.Remove(row);
            Processes.Add(row);
        }

        // Le panneau des processus s'affiche ou se replie avec la liste.
        Processes.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasProcesses));
    }

    public CacheFinding Finding { get; }
    public CacheRule Rule => Finding.Rule;
    public string Id => Rule.Id;

    public string Name => Rule.Name;
    public string Description => Rule.Description;
    public string Consequence => Rule.Consequence;

    public RiskLevel Risk { get; }
    public string RiskText => RiskBadge.LabelFor(Risk);

    public long Size { get; }

    public bool IsEmpty { get; }
    /// <summary>
    /// An empty finding shows "-" rather than a formatted zero. For the recycle bin, emptiness
    /// comes from its own content.
    /// </summary>
    public string SizeText => IsEmpty ? "-" : ByteFormat.Format(Size);

    /// <summary>Information d'état : pas de case, pas de nettoyage.</summary>
    public bool IsInfoOnly => Rule.Mode == RuleMode.InfoOnly;
    /// <summary>Seule ligne dont le contenu est vidé sans effacer le dossier, le parcours du noyau
    /// gardant la coquille (voir CacheFinding.Targets) : son bloc «Sera supprimé» le dit en clair, là
    /// où les autres en disent juste «dossier supprimé» dans la confirmation.</summary>
    public bool IsRecycleBin => Rule.Mode == RuleMode.RecycleBin;

    /// <summary>
    /// Information-only rules never get a checkbox, so they can never be ticked for cleaning.
    /// </summary>
    public bool HasCheckbox => !IsInfoOnly;

    public string RebuildsText => "Se reconstruit tout seul : " + (Rule.Rebuilds ? "oui" : "non");

    /// <summary>Dossiers concrets. Rien pour les éléments de session ni pour l'information.</summary>
    public IReadOnlyList<CacheTargetRow> Targets { get; }
    public bool HasTargets => Targets.Count > 0;

    /// <summary>Processus à fermer pour libérer la règle (Teams, Discord, navigateurs, pilotes GPU).</summary>
    public ObservableCollection<ProcessRowViewModel> Processes { get; } = [];
    public bool HasProcesses => Processes.Count > 0;

    public string? OfficialCommand => Rule.OfficialCommand;
    public bool HasCommand => !string.IsNullOrWhiteSpace(Rule.OfficialCommand);

    public bool NeedsAdmin => Rule.RequiresAdmin;

    /// <summary>«résultat partiel» : un dossier n'a pas pu être parcouru avec les droits de l'utilisateur
    /// et la règle ne demande pas les droits admin pour y parvenir.</summary>
    public bool PartlyInaccessible => !Rule.RequiresAdmin && Finding.AccessDenied;

    public string InaccessibleText => "Des dossiers ne peuvent pas être lus avec ton compte : ils seront laissés en place.";

    public bool HasRefusals => Targets.Any(t => t.IsRefused);

    /// <summary>Ligne sur un dossier qu'on n'a pas pu examiner : le libellé le dit à la place des zéros.</summary>
    public bool IsUnreadable => Targets.Any(t => t.Unreadable) || Finding.Error is not null;
    public string? ErrorText => Finding.Error;
    public bool HasError => Finding.Error is not null;

    public IReadOnlyList<string> Notes => Finding.Notes;
    public bool HasNotes => Finding.Notes.Count > 0;

    public string? InfoOnlyText => IsInfoOnly
        ? "Lanvaria ne le supprime pas : utilise la commande officielle ci-dessous si tu le souhaites."
        : null;

    /// <summary>
    /// Asked of the session on each read. Refresh re-raises it after outside changes.
    /// </summary>
    public bool IsSelectable => _session.IsSelectable(Finding);
    public bool IsSelected
    {
        // The selection lives in the session, keyed by rule Id, not in the row. A row recreated
        // for the same finding shows the same tick.
        get => _session.Selected.Contains(Id);
        set
        {
            // The session does not notify the row, so the setter raises the change itself. Changes
            // made elsewhere go through Refresh.
            _session.SetSelected(Id, value);
            OnPropertyChanged();
        }
    }

    /// <summary>Libellé accessible de la case : le lecteur d'écran doit annoncer quoi cocher et combien ça pèse.</summary>
    public string CheckboxName => $"Sélectionner {Name}, {SizeText}";

    /// <summary>Libellé accessible du bouton d'affichage, qui ne dit sinon que «Afficher les détails».</summary>
    public string DetailName => $"Détails de {Name}";

    [ObservableProperty]
    private bool _isExpanded;

    [RelayCommand]
    private void ToggleExpanded() => IsExpanded = !IsExpanded;

    [RelayCommand]
    private void Copy()
    {
        if (!HasCommand) return;
        // HasCommand has already rejected null or blank text. The command text goes through the
        // same clipboard call as paths.
        Run(() => _shell.CopyPath(Rule.OfficialCommand!), "Le presse-papiers est occupé : réessaie dans un instant.");
    }

    [RelayCommand]
    private void OpenInExplorer(string? path)
    {
        // A missing command parameter does nothing rather than opening the Explorer on an empty
        // path.
        if (string.IsNullOrEmpty(path)) return;
        Run(() => _shell.OpenInExplorer(path), "L'Explorateur n'a pas pu s'ouvrir sur ce chemin. Il a peut-être été supprimé : relance l'analyse.");
    }

    [RelayCommand]
    private void CopyPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        Run(() => _shell.CopyPath(path), "Le presse-papiers est occupé : réessaie dans un instant.");
    }

    /// <summary>
    /// Every shell failure becomes the given user message through _onError. Nothing is rethrown, so
    /// the commands never surface an exception.
    /// </summary>
    private void Run(Action action, string error)
    {
        try { action(); }
        catch (Exception) { _onError(error); }
    }

    /// <summary>Resynchronise l'affichage après un changement fait en dehors de la ligne (Tout cocher,
    /// passage entre tient/risque...) sans recréer la ligne.</summary>
    internal void Refresh()
    {
        OnPropertyChanged(nameof(IsSelected));
        OnPropertyChanged(nameof(IsSelectable));
    }
}
