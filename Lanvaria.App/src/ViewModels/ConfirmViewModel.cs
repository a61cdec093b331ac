using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Regroupe les opérations par catégorie fonctionnelle.
/// </summary>
public enum ConfirmGroupKind
{
    /// <summary>Effectué — ce que l'outil va réellement faire.</summary>
    Do,
    /// <summary>Verrouillé — fichiers en cours d'utilisation.</summary>
    Locked,
    /// <summary>À faire toi-même — jamais touché, avec la marche à suivre.</summary>
    DoItYourself,
    /// <summary>Écarté — hors périmètre, non touché.</summary>
    LeftOut,
    /// <summary>Remarques — observations basées sur les comptes-rendus.</summary>
    Remarks,
    /// <summary>Corbeille — suppression sans interface.</summary>
    RecycleBin,
    /// <summary>À fermer — applications ouvertes qui verrouillent des fichiers.</summary>
    ToClose
}

public sealed partial class ConfirmGroupViewModel : ObservableObject
{
    /// <summary>Au-delà de ce nombre, la liste se plie derrière un lien. 50 laisse
    /// une poignée de chemins choisis d'avance toujours visibles.</summary>
    public const int CollapseAbove = 50;

    private readonly int? _itemCount;
    private readonly string? _countSuffix;

    public ConfirmGroupViewModel(
        ConfirmGroupKind kind, string title, string explanation,
        IReadOnlyList<ConfirmRow> rows, long? subtotal,
        IReadOnlyList<string>? extra = null, bool? expanded = null,
        string? itemNoun = null, int? itemCount = null, string? countSuffix = null,
        IReadOnlyList<string>? warnings = null)
    {
        Kind = kind;
        Title = title;
        Explanation = explanation;
        Rows = rows;
        Subtotal = subtotal;
        Extra = extra ?? Array.Empty<string>();
        // With no explicit choice, a group starts open up to 50 rows; 51 rows starts folded. The
        // field is set directly, so no change notification fires during construction.
        _isExpanded = expanded ?? rows.Count <= CollapseAbove;
        ItemNoun = itemNoun;
        _itemCount = itemCount;
        _countSuffix = countSuffix;
        Warnings = warnings ?? Array.Empty<string>();
    }

    public ConfirmGroupKind Kind { get; }
    public string Title { get; }
    public string Explanation { get; }
    public IReadOnlyList<ConfirmRow> Rows { get; }
    public long? Subtotal { get; }
    public IReadOnlyList<string> Extra { get; }
    public bool HasExtra => Extra.Count > 0;
    public IReadOnlyList<string> Warnings { get; }
    public bool HasWarnings => Warnings.Count > 0;
    public int Count => Rows.Count;

    /// <summary>Bordure ambrée pour les groupes qui demandent l'attention.</summary>
    public bool IsWarning => Kind is ConfirmGroupKind.Locked
                                       or ConfirmGroupKind.DoItYourself
                                       or ConfirmGroupKind.LeftOut;
    /// <summary>Remarques, corbeille et applications à fermer ne listent pas de chemins.</summary>
    public bool HasPaths => Kind is not (ConfirmGroupKind.Remarks
                                      or ConfirmGroupKind.RecycleBin
                                      or ConfirmGroupKind.ToClose);
    public string? ItemNoun { get; }
    /// <summary>
    /// Arm order matters: LeftOut also has paths, so its noun arm must come before the generic noun
    /// arm, or it would lose "écarté". LeftOut always counts rows and ignores itemCount and
    /// countSuffix. The plural is noun + "s", so "fichier" with 3 gives "3 fichiers".
    /// </summary>
    public string CountText => Kind switch
    {
        ConfirmGroupKind.LeftOut when ItemNoun is not null =>
            Plural(Count, ItemNoun + " écarté", ItemNoun + "s écartés"),
        _ when ItemNoun is not null && HasPaths =>
            Plural(_itemCount ?? Count, ItemNoun, ItemNoun + "s") + _countSuffix,
        ConfirmGroupKind.DoItYourself => Plural(Count, "élément", "éléments"),
        ConfirmGroupKind.LeftOut      => Plural(Count, "élément écarté", "éléments écartés"),
        ConfirmGroupKind.Remarks      => Plural(Count, "remarque", "remarques"),
        ConfirmGroupKind.RecycleBin   => Plural(Count, "lecteur", "lecteurs"),
        _ => Plural(Count, "chemin", "chemins"),
    };
    public string SubtotalText => Subtotal is { } s ? ByteFormat.Format(s) : "";
    /// <summary>
    /// With a null subtotal, the size segment is dropped from the header rather than shown empty.
    /// </summary>
    public string Header => Subtotal is null
        ? $"{Title} · {CountText}"
        : $"{Title} · {CountText} · {SubtotalText}";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToggleText))]
    private bool _isExpanded;
    public string ToggleText =>
        IsExpanded ? "Masquer la liste"
        : Count == 1
            ? HasPaths ? "Afficher le chemin" : "Afficher l'élément"
            : $"Afficher les {Count} {(HasPaths ? "chemins" : "éléments")}";

    /// <summary>Étiquette du lien replié : inclut le titre du groupe.</summary>
    public string ToggleName => ToggleText + " : " + Title;

    /// <summary>
    /// NotifyPropertyChangedFor only covers ToggleText; ToggleName is built from it, so it needs
    /// its own notification.
    /// </summary>
    partial void OnIsExpandedChanged(bool value) => OnPropertyChanged(nameof(ToggleName));

    [RelayCommand]
    private void Toggle() => IsExpanded = !IsExpanded;

    /// <summary>
    /// Only n &gt; 1 takes the plural, so 0 and 1 stay singular ("0 chemin"). N0 adds group
    /// separators from Fr.Culture.
    /// </summary>
    private static string Plural(int n, string one, string many)
        => n.ToString("N0", Fr.Culture) + " " + (n > 1 ? many : one);
}

/// <summary>Une ligne « À fermer » de l'écran de confirmation. Visible seulement
/// tant que le processus tourne : la fermeture parente peut rater (applications
/// sans fenêtre), la ligne sert alors d'escalade avant suppression forcée.</summary>
public sealed partial class ProcessRowViewModel : ObservableObject
{
    private readonly Func<string, Task<bool>> _close;

    public ProcessRowViewModel(string name, Func<string, Task<bool>> close)
    {
        Name = name;
        Display = ProcessNames.DisplayName(name);
        // Denied names get a row whose close command can never run.
        CanClose = !ProcessNames.IsDenied(name);
        _close = close;
        _message = Display + " est ouvert : certains fichiers resteront verrouillés.";
    }

    public string Name { get; }
    public string Display { get; }
    public bool CanClose { get; }
    public string CloseText => "Fermer " + Display;

    [ObservableProperty]
    private string _message;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    private bool _isClosing;

    /// <summary>Levé quand le processus a disparu : la vue referme sa rangée.</summary>
    public event EventHandler? Closed;

    private bool CanRunClose() => CanClose && !IsClosing;

    [RelayCommand(CanExecute = nameof(CanRunClose))]
    private async Task CloseAsync()
    {
        // This repeats the CanExecute test, so a direct call never closes a denied process.
        if (!CanClose) return;
        // Setting IsClosing disables the command through NotifyCanExecuteChangedFor, so a second
        // request cannot start while the first is awaited.
        IsClosing = true;
        Message = "Fermeture de " + Display + " demandée…";
        // The delegate returns true when the process is still running after the request, not when
        // closing succeeded.
        var stillRunning = await _close(Name);
        IsClosing = false;
        // Encore là : le processus ignore la demande (fenêtre modale), il faut
        // le fermer soi-même. Le lien reste cliquable, l'écran ne se referme pas.
        if (stillRunning) Message = Display + " ne s'est pas fermé : ferme-le toi-même puis relance.";
        else Closed?.Invoke(this, EventArgs.Empty);
    }
}
