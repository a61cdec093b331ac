using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Export CSV du journal : la construction des colonnes vit dans Lanvaria.Core,
/// celui-ci ne voit que le contrat IO et reste testable sans moteur d'affichage.
/// </summary>
public sealed class CsvExportWriter : ICsvWriter
{
    public void Write(IReadOnlyList<JournalRow> rows, string path)
        => CsvExport.Write(rows, path);
}

/// <summary>
/// Une entrée du détail d'opération, textes déjà mis en forme.
/// </summary>
public sealed record HistoryEntryRow(
    string Path, string SizeText, string Result, string? Error,
    bool Success, bool Locked)
{
    /// <summary>
    /// Vrai quand l'entrée porte un motif d'erreur.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    public override string ToString() => $"{Path}, {SizeText}, {Result}";
}

/// <summary>
/// Une opération et son détail rangé dans un Expander, chargé au premier
/// déploiement seulement. Les statistiques de l'enregistrement suffisent au
/// résumé, aucune entrée n'est touchée tant que la ligne reste repliée.
/// </summary>
public sealed partial class OperationRowViewModel : ObservableObject
{
    private readonly Func<long, Task<IReadOnlyList<JournalRow>>> _load;
    private bool _loaded;

    public const string UnknownAdminResult =
        "Résultat inconnu : le mode administrateur n'a pas rendu de rapport";

    public OperationRowViewModel(
        HistoryOperation op,
        Func<long, Task<IReadOnlyList<JournalRow>>> load)
    {
        Operation = op;
        _load = load;
    }

    public HistoryOperation Operation { get; }

    private OperationSummary S => Operation.Summary;

    public long Id => S.Id;

    /// <summary>
    /// Forcing Utc kind makes the conversion happen whatever kind the stored value carries. A value
    /// marked Local would otherwise come back unchanged.
    /// </summary>
    public string DateText =>
        DateTime.SpecifyKind(S.StartedUtc, DateTimeKind.Utc).ToLocalTime()
            .ToString("dd/MM/yyyy HH:mm", Fr.Culture);

    public string Title => S.Title;

    /// <summary>
    /// Les deux actions ne suppriment aucun fichier et n'ont pas de ventilation
    /// succès-verrou-échec à montrer.
    /// </summary>
    public bool IsAction =>
        S.Kind == "game-uninstall"
        || S.Kind == "startup-toggle";

    /// <summary>
    /// Opération admin interrompue : zéro compteur de tous les côtés, ne jamais
    /// l'afficher comme un nettoyage réussi sans rien.
    /// </summary>
    public bool IsUnknownAdminResult =>
        S.Kind == "caches-admin"
        && S.SuccessCount + S.LockedCount + S.FailedCount == 0;

    /// <summary>
    /// The guarded caches-admin arm must stay before the unguarded one, or it never matches.
    /// </summary>
    public string MethodText => S.Kind switch
    {
        "game-uninstall" => "Désinstalleur ouvert",
        "startup-toggle" => "Démarrage (StartupApproved)",
        "recycle-bin" => "Corbeille vidée",
        "caches-admin" when IsUnknownAdminResult =>
            "Mode administrateur",
        "caches-admin" => "Mode administrateur · définitive",
        _ =>
            Operation.Methods.Distinct().ToList() switch
            {
                { Count: 0 } => "-",
                [DeleteMethod.RecycleBin] => "Corbeille",
                [DeleteMethod.Permanent] => "Suppression définitive",
                _ => "Corbeille et définitive"
            }
    };

    public string CountsText => IsAction
        ? "Action : rien n'a été supprimé par Lanvaria"
        : IsUnknownAdminResult ? UnknownAdminResult
        : $"{Fr.Count(S.SuccessCount)} réussi{(S.SuccessCount > 1 ? "s" : "")}"
          + $" · {Fr.Count(S.LockedCount)} verrouillé{(S.LockedCount > 1 ? "s" : "")}"
          + $" · {Fr.Count(S.FailedCount)} échec{(S.FailedCount > 1 ? "s" : "")}";

    /// <summary>
    /// Résumé lu hors visuel.
    /// </summary>
    public string AccessibleName =>
        $"{DateText}, {Title}, {MethodText}, {CountsText}, {BytesText}";

    public string BytesText
    {
        get
        {
            if (IsAction)
            {
                return S.Kind == "game-uninstall" && S.EstimatedBytes > 0
                    ? "Taille du jeu : " + ByteFormat.Format(S.EstimatedBytes)
                    : "";
            }
            if (IsUnknownAdminResult)
            {
                return S.EstimatedBytes > 0
                    ? "Estimation avant le nettoyage : "
                      + ByteFormat.Format(S.EstimatedBytes)
                    : "";
            }
            // All() is true on an empty list, hence the Count check. The recycle-bin wording also
            // needs a kind whose method text is not fixed above.
            var acte = Operation.Methods.All(m => m == DeleteMethod.RecycleBin)
                       && Operation.Methods.Count > 0
                       && S.Kind is not ("recycle-bin" or "caches-admin")
                ? "envoyés à la corbeille"
                : "supprimés";
            return ByteFormat.Format(S.SuccessBytes) + " " + acte
                   + (S.FreeBefore is { } before && S.FreeAfter is { } after
                       ? " · gain mesuré " + CleanOutcome.Signed(after - before)
                       : "");
        }
    }

    [ObservableProperty]
    private bool _isExpanded;

    public bool HasLoadError => LoadError is not null;

    /// <summary>
    /// Vrai seulement après un chargement terminé sans erreur : un décompte nul
    /// avant chargement, ou un chargement ayant échoué, ne ressemble pas à une
    /// opération sans détail.
    /// </summary>
    public bool HasNoEntries => _loaded && Entries.Count == 0 && LoadError is null;

    /// <summary>
    /// Entrées du détail, remplies au premier déploiement.
    /// </summary>
    public RangeObservableCollection<HistoryEntryRow> Entries { get; } = new();

    /// <summary>
    /// The task of the latest load, awaitable by callers. It stays completed until the first
    /// expansion.
    /// </summary>
    public Task Loading { get; private set; } = Task.CompletedTask;

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;

    public bool IsLoaded => _loaded;

    private async Task LoadAsync()
    {
        IsLoading = true;
        try
        {
            var rows = await _load(Id);
            // The collection is empty here, so the rows keep the loader's order. Without an
            // action, Success takes precedence over Locked in the label.
            Entries.InsertRange(0, rows.Select(r => new HistoryEntryRow(
                r.Path, ByteFormat.Format(r.SizeBytes),
                r.Action is { } action
                    ? r.Success
                        ? JournalActions.Label(action)
                        : "Échec : " + JournalActions.Label(action)
                    : r.Success ? "Réussi" : r.Locked ? "Verrouillé" : "Échec",
                r.Error, r.Success, r.Locked)).ToList());
            // Seulement après une lecture complète.
            _loaded = true;
        }
        catch (Exception)
        {
            // Une lecture refusée ne doit pas produire l'expander vide d'une
            // opération sans détail.
            LoadError = "Le détail de cette opération n'a pas pu être lu. "
                        + "Ferme puis rouvre la page.";
        }
        finally
        {
            IsLoading = false;
            // Raised by hand because _loaded and Entries do not notify. Raising it in finally
            // refreshes the view after a failure too.
            OnPropertyChanged(nameof(HasNoEntries));
        }
    }

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLoadError))]
    private string? _loadError;

    partial void OnIsExpandedChanged(bool value)
    {
        // A load starts only on expansion, and IsLoading blocks a second one while it runs. After
        // a failure _loaded stays false, so the next expansion tries again.
        if (!value || _loaded || IsLoading) return;
        Loading = LoadAsync();
    }
}
