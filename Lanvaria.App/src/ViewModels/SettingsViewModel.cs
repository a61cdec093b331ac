using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;

namespace Lanvaria.App.ViewModels;

/// <summary>La page Réglages : durée des recommandations, alerte installeur, exclusions, actions globales.</summary>
/// <remarks>
/// Le modèle MVVM s'applique même ici : chargement initial, enregistrement dès la saisie, retour au
/// dernier état enregistré en cas d'échec, messages lisibles. Aucun accès fichier ni base de données
/// dans ce ViewModel : tout passe par <see cref="ISettingsStore"/>.
/// </remarks>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// These bounds must stay in step with the numbers written into MonthsError and DaysError just
    /// below.
    /// </summary>
    public const int MinMonths = 1, MaxMonths = 36;
    public const int MinDays = 7, MaxDays = 365;

    public const string MonthsError = "Entre un nombre de mois entre 1 et 36.";
    public const string DaysError = "Entre un nombre de jours entre 7 et 365.";
    public const string PermanentDeletionText =
        "Lanvaria envoie toujours à la corbeille par défaut. La suppression définitive se choisit au cas " +
        "par cas, dans la fenêtre de confirmation.";

    private readonly ISettingsStore _store;
    private readonly IFolderPicker _picker;
    private readonly IShellActions _shell;
    private readonly HistoryStatus _history;
    private readonly Func<string, bool> _directoryExists;

    /// <summary>Pendant le chargement et les retours arrière : on n'écrit pas en retour de ses propres mises à jour.</summary>
    private bool _applying;
    /// <summary>
    /// This is the last value decided, not the last one confirmed by the store. It is set before
    /// the write finishes, so retyping the same number writes nothing, and it is put back if the
    /// write fails.
    /// </summary>
    private int _savedMonths;
    private int _savedDays;

    // ---- État général ------------------------------------------------------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanEdit), nameof(ShowNoExclusions))]
    private bool _isLoaded;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsErrorOpen))]
    private string? _error;

    // ---- Durée des recommandations (mois) ------------------------------------

    [ObservableProperty] private string _staleMonthsText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStaleMonthsError))]
    private string? _staleMonthsError;

    // ---- Installeurs oubliés (jours) -------------------------------------------

    [ObservableProperty] private string _installerDaysText = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasInstallerDaysError))]
    private string? _installerDaysError;

    // ---- Exclusions --------------------------------------------------------------

    public ObservableCollection<ExclusionRowViewModel> Exclusions { get; } = new();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasExclusionError))]
    private string? _exclusionError;

    /// <summary>Achèvement du dernier lot d'écritures décidées : la lecture attend dessus.</summary>
    public Task Saving { get; private set; } = Task.CompletedTask;

    public SettingsViewModel(
        ISettingsStore store, IFolderPicker picker, IShellActions shell, HistoryStatus history,
        string rulesDirectory, Func<string, bool>? directoryExists = null, string? version = null)
    {
        _store = store;
        _picker = picker;
        _shell = shell;
        _history = history;
        // Directory.Exists is used unless another existence probe is passed in.
        _directoryExists = directoryExists ?? Directory.Exists;
        RulesDirectory = rulesDirectory;
        // A version passed in replaces the one read from the assembly.
        VersionText = $"Lanvaria {version ?? AppVersion()}";
    }

    private static string AppVersion()
    {
        var assembly = typeof(SettingsViewModel).Assembly;
        var info = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
            return info.Split('+')[0]; // retire les métadonnées de build éventuelles
        // Falls back to three components of the assembly version, such as "1.4.0", or "?" when
        // there is none.
        return assembly.GetName().Version?.ToString(3) ?? "?";
    }

    // ---- Pont XAML ---------------------------------------------------------------

    public bool CanEdit => IsLoaded && _history.IsAvailable;

    public bool IsErrorOpen
    {
        get => Error is not null;
        // Only closing has an effect: it clears Error. Setting true is ignored, because only an
        // error message opens the bar.
        set { if (!value) Error = null; }
    }

    public bool HasStaleMonthsError => StaleMonthsError is not null;
    public bool HasInstallerDaysError => InstallerDaysError is not null;
    public bool HasExclusions => Exclusions.Count > 0;
    public bool ShowNoExclusions => IsLoaded && Exclusions.Count == 0;
    public bool HasExclusionError => ExclusionError is not null;

    public string RulesDirectory { get; }

    /// <summary>Toujours false : sans liaison, pour qu'aucune surface ne puisse l'activer par inadvertance.</summary>
    public bool PermanentByDefault => false;
    public string ThemeText => "Suit Windows (clair ou sombre)";
    public string VersionText { get; }

    // ---- Commandes ---------------------------------------------------------------

    /// <summary>
    /// Charge les réglages depuis le disque (UI réactive la première fois) puis calcule les règles
    /// actuelles : appelée à chaque affichage de la page, après les écritures encore en cours.
    /// </summary>
    public async Task PageShownAsync()
    {
        if (!_history.IsAvailable)
        {
            Error = "La base locale n'a pas pu être ouverte : les réglages ne peuvent être ni lus ni " +
                    "enregistrés. Redémarre Lanvaria.";
            // Marks the page as loaded so it does not wait forever. CanEdit stays false because
            // history is unavailable, so nothing can be edited or saved.
            IsLoaded = true;
            RefreshCommands();
            return;
        }
        try
        {
            // A change decided just before showing the page must reach the store before it is read
            // back, or the old value would reappear.
            await Saving; // un lot décidé à l'instant doit être appliqué avant d'être relu
            // Exclusions are sorted case-insensitively here. AddExclusion inserts new rows using
            // the same order.
            var (months, days, paths) = await Task.Run(() => (
                _store.StaleGameMonths,
                _store.InstallerMaxAgeDays,
                _store.Exclusions.OrderBy(static p => p, StringComparer.OrdinalIgnoreCase).ToList()));

            // Setting the texts below must not trigger OnStaleMonthsTextChanged or
            // OnInstallerDaysTextChanged, which would write the loaded values back.
            _applying = true;
            _savedMonths = months;
            _savedDays = days;
            StaleMonthsText = months.ToString(CultureInfo.InvariantCulture);
            InstallerDaysText = days.ToString(CultureInfo.InvariantCulture);
            StaleMonthsError = null;
            InstallerDaysError = null;
            Exclusions.Clear();
            foreach (var path in paths)
                Exclusions.Add(new ExclusionRowViewModel(this, path));
            NotifyExclusions();
            IsLoaded = true;
        }
        catch (Exception)
        {
            // IsLoaded is left as it was, so on a first show CanEdit stays false.
            Error = "Les réglages n'ont pas pu être lus. Ferme puis rouvre la page.";
        }
        finally
        {
            _applying = false;
            RefreshCommands();
        }
    }

    /// <summary>Un entier strict (chiffres seuls) dans la plage donnée, ou null.</summary>
    private static int? Parse(string? text, int min, int max) =>
        int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
        && value >= min && value <= max
            ? value
            : null;

    /// <summary>
    /// Used by the revert actions so that restoring a text does not queue a new write.
    /// </summary>
    private void ApplyText(Action set)
    {
        _applying = true;
        try { set(); }
        finally { _applying = false; }
    }

    private void NotifyExclusions()
    {
        OnPropertyChanged(nameof(HasExclusions));
        OnPropertyChanged(nameof(ShowNoExclusions));
    }

    /// <summary>
    /// La décision est déjà affichée : l'écriture attend que les précédentes soient finies, pour
    /// que plusieurs changements rapides se terminent toujours dans l'ordre demandé (pas de mise à
    /// jour croisée). Un échec annonce la règle qui n'a pas pu être enregistrée et ramène l'affichage
    /// au dernier état enregistré : jamais l'inverse silencieux.
    /// </summary>
    private void Enqueue(Action write, string failure, Action revert)
    {
        // Each write is chained after the previous one. Writes therefore reach the store in the
        // order the user made the changes.
        var previous = Saving;
        Saving = RunAfter(previous, write, failure, revert);
    }

    private async Task RunAfter(Task previous, Action write, string failure, Action revert)
    {
        // A failed earlier write has already set Error and reverted. Swallowing its exception lets
        // the next write still run.
        try { await previous; } catch (Exception) { /* déjà remonté par l'écriture précédente */ }
        // The store call runs on the thread pool. Error and revert run after the await.
        try { await Task.Run(write); }
        catch (Exception)
        {
            Error = failure + " Réessaie ; si ça se reproduit, redémarre Lanvaria.";
            revert();
        }
    }

    private bool CanAddExclusion() => CanEdit;

    /// <summary>
    /// Ajoute un dossier aux exclusions : il disparaît des analyses et de l'Explorateur. Un disque
    /// entier ne peut pas être exclu.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAddExclusion))]
    private void AddExclusion()
    {
        ExclusionError = null;
        string? picked;
        try { picked = _picker.PickFolder("Choisir un dossier à exclure des analyses"); }
        catch (Exception) { ExclusionError = "La fenêtre de choix de dossier n'a pas pu s'ouvrir."; return; }
        if (string.IsNullOrWhiteSpace(picked))
            return; // fenêtre fermée sans choix

        // Checked on the picked text and again at the second check below after normalization,
        // because the normalized path can differ from what the picker returned.
        if (ExplorerViewModel.IsDriveRoot(picked))
        {
            ExclusionError = "Un disque entier ne peut pas être exclu";
            return;
        }
        string full;
        try
        {
            // Relative paths and network paths (starting with \\ or //) are rejected. Throwing
            // here shares the catch with GetFullPath failures.
            if (!Path.IsPathFullyQualified(picked) || picked.StartsWith(@"\\", StringComparison.Ordinal)
                || picked.StartsWith("//", StringComparison.Ordinal))
                throw new ArgumentException("relatif ou réseau");
            full = Path.GetFullPath(picked);
            var root = Path.GetPathRoot(full) ?? "";
            // Removes the trailing backslash except at a root: "D:\Jeux\" becomes "D:\Jeux", while
            // "D:\" keeps it.
            if (full.Length > root.Length)
                full = full.TrimEnd('\\');
        }
        catch (Exception)
        {
            ExclusionError = "Choisis un dossier d'un disque de ce PC (avec sa lettre de lecteur).";
            return;
        }
        if (ExplorerViewModel.IsDriveRoot(full))
        {
            ExclusionError = "Un disque entier ne peut pas être exclu";
            return;
        }
        bool exists;
        // A probe that throws counts as a missing folder.
        try { exists = _directoryExists(full); }
        catch (Exception) { exists = false; }
        if (!exists)
        {
            ExclusionError = "Ce dossier n'existe pas (ou plus) : choisis un dossier existant.";
            return;
        }
        // The comparison ignores case, so "D:\Jeux" and "d:\jeux" count as one exclusion.
        if (Exclusions.Any(e => string.Equals(e.Path, full, StringComparison.OrdinalIgnoreCase)))
        {
            ExclusionError = "Ce dossier est déjà exclu.";
            return;
        }

        var row = new ExclusionRowViewModel(this, full);
        // The index is the number of rows that sort before the new path, which keeps the list
        // sorted. With [A, C], adding B gives index 1.
        var index = Exclusions.TakeWhile(e =>
            string.Compare(e.Path, full, StringComparison.OrdinalIgnoreCase) < 0).Count();
        Exclusions.Insert(index, row);
        NotifyExclusions();
        // The row is shown before the write. On failure, the revert removes this exact row
        // instance.
        Enqueue(() => _store.AddExclusion(full), "Le dossier n'a pas pu être ajouté aux exclusions.",
            () => { Exclusions.Remove(row); NotifyExclusions(); });
    }

    internal void RemoveExclusion(ExclusionRowViewModel row)
    {
        var index = Exclusions.IndexOf(row);
        // index is -1 if the row is already gone, for example after a second click on the same
        // row.
        if (!CanEdit || index < 0)
            return;
        Exclusions.RemoveAt(index); // disparaît de la liste au moment du clic
        ExclusionError = null;
        NotifyExclusions();
        Enqueue(() => _store.RemoveExclusion(row.Path), "Le dossier n'a pas pu être retiré des exclusions.",
            () =>
            {
                // The list may have changed since the click, so the index is clamped. The Contains
                // check prevents reinserting a row twice.
                if (!Exclusions.Contains(row))
                    Exclusions.Insert(Math.Min(index, Exclusions.Count), row);
                NotifyExclusions();
            });
    }

    [RelayCommand]
    private void OpenRulesFolder()
    {
        try { _shell.OpenFolder(RulesDirectory); }
        catch (Exception)
        {
            Error = "L'Explorateur n'a pas pu ouvrir le dossier des règles. Il se trouve ici : " + RulesDirectory;
        }
    }

    /// <summary>
    /// Needed whenever IsLoaded or history availability changes, because CanAddExclusion depends on
    /// CanEdit.
    /// </summary>
    private void RefreshCommands() => AddExclusionCommand.NotifyCanExecuteChanged();

    // ---- Enregistrement à la saisie -----------------------------------------------

    // Un réglage correct est enregistré au fil de la saisie (pas de bouton « Enregistrer ») ; un
    // texte hors plage annonce la règle et attend la correction, sans rien écrire.

    partial void OnStaleMonthsTextChanged(string value)
    {
        if (_applying)
            return;
        // Parse accepts digits only, after trimming: " 12 " gives 12, while "+12", "1.5" or "40"
        // give an error. An invalid text writes nothing and leaves _savedMonths unchanged.
        if (Parse(value, MinMonths, MaxMonths) is not { } months)
        {
            StaleMonthsError = MonthsError;
            return;
        }
        StaleMonthsError = null;
        // A value that is valid but cannot be saved stays on screen without being written.
        if (!CanEdit || months == _savedMonths)
            return;
        // For example, with 6 saved, typing 12 writes 12. If that write fails, the field goes back
        // to "6".
        var previous = _savedMonths;
        _savedMonths = months;
        Enqueue(() => _store.StaleGameMonths = months, "Le nombre de mois n'a pas pu être enregistré.",
            () => { _savedMonths = previous; ApplyText(() => StaleMonthsText = previous.ToString(CultureInfo.InvariantCulture)); });
    }

    partial void OnInstallerDaysTextChanged(string value)
    {
        if (_applying)
            return;
        if (Parse(value, MinDays, MaxDays) is not { } days)
        {
            InstallerDaysError = DaysError;
            return;
        }
        InstallerDaysError = null;
        if (!CanEdit || days == _savedDays)
            return;
        var previous = _savedDays;
        _savedDays = days;
        Enqueue(() => _store.InstallerMaxAgeDays = days, "Le nombre de jours n'a pas pu être enregistré.",
            () => { _savedDays = previous; ApplyText(() => InstallerDaysText = previous.ToString(CultureInfo.InvariantCulture)); });
    }
}
