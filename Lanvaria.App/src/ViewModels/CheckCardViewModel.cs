using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.App.Services;
using Lanvaria.Core.Checkup;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Mapping for the checks: group heading, title to show IMMEDIATELY while the row is
/// still "checking", and the Windows Settings page (ms-settings: / .msc) that fixes or inspects it.
/// Kept out of the Core so the engine stays GUI-free and its results unchanged. Unknown ids fall
/// back to "Autres" / the raw id / no link — a new check still renders.
/// </summary>
public static class CheckupGroups
{
    public const string Memory = "Mémoire";
    public const string Graphics = "Carte graphique";
    public const string Windows = "Windows";
    public const string CpuBios = "Processeur / BIOS";
    public const string Devices = "Périphériques";
    public const string Others = "Autres";

    /// <summary>The memory integrity check; its Action state is shown as advice.</summary>
    public const string VbsId = "vbs-memory-integrity";

    /// <summary>
    /// GroupOf only ever returns one of these six names, so every card falls under a heading listed
    /// here.
    /// </summary>
    public static IReadOnlyList<string> Order { get; } = new[]
    {
        Memory,
        Graphics,
        Windows,
        CpuBios,
        Devices,
        Others,
    };

    /// <summary>Per-device error rows the engine emits one by one ("device-error-<n>").</summary>
    private static bool IsDeviceError(string id) => id.StartsWith("device-error-", StringComparison.Ordinal);

    /// <summary>
    /// A null Target means the card shows no settings button.
    /// </summary>
    private sealed record Row(string Group, string PlaceholderTitle, string? Target);

    /// <summary>
    /// Ids are compared ordinally and case-sensitively. "RAM-XMP" would not match and would fall
    /// back to Autres.
    /// </summary>
    private static readonly Dictionary<string, Row> Table = new(StringComparer.Ordinal)
    {
        // Mémoire
        ["ram-xmp"] = new(Memory, "Vitesse de la mémoire (XMP/EXPO)",
            Target: null),

        // Carte graphique
        ["rebar"] = new(Graphics, "Resizable BAR",
            Target: null),
        ["hags"] = new(Graphics, "Planification GPU accélérée (HAGS)",
            Target: "ms-settings:display-advancedgraphics"),
        ["gpu-driver"] = new(Graphics, "Pilote de la carte graphique",
            Target: "devmgmt.msc"),

        // Windows
        ["game-mode"] = new(Windows, "Mode Jeu de Windows",
            Target: "ms-settings:gaming-gamemode"),
        ["xbox-capture"] = new(Windows, "Capture en arrière-plan (Xbox Game Bar)",
            Target: "ms-settings:gaming-gamedvr"),
        ["power-plan"] = new(Windows, "Plan d'alimentation",
            Target: "ms-settings:powersleep"),
        [VbsId] = new(Windows, "Intégrité de la mémoire (VBS)",
            Target: null),
        ["windows-updates"] = new(Windows, "Mises à jour Windows en attente",
            Target: "ms-settings:windowsupdate"),

        // Processeur / BIOS
        ["microcode-intel"] = new(CpuBios, "Microcode du processeur Intel",
            Target: null),
        ["bios-version"] = new(CpuBios, "BIOS de la carte mère",
            Target: "msinfo32"),

        // Périphériques
        ["devices"] = new(Devices, "Périphériques en erreur",
            Target: "devmgmt.msc"),
        // Grouped and linked like "devices" should the engine emit it.
        ["devices-more"] = new(Devices, "Périphériques en erreur",
            Target: "devmgmt.msc"),
    };

    /// <summary>
    /// The fixed list of cards a complete checkup shows, immediately at start:
    /// <see cref="CheckupService.Order"/> plus the device error row ("devices"), each already
    /// titled by the table above.
    /// </summary>
    public static IReadOnlyList<(string Id, string Title)> Expected { get; } =
        CheckupService.Order
            .Append("devices")
            .Select(id => (id, Table.TryGetValue(id, out var r) ? r.PlaceholderTitle : id))
            .ToList();

    /// <summary>
    /// The table is consulted first, then the "device-error-" prefix. For example, "device-error-3"
    /// lands in Périphériques, and any other unknown id lands in Autres.
    /// </summary>
    public static string GroupOf(string id)
        => Table.TryGetValue(id, out var r) ? r.Group : (IsDeviceError(id) ? Devices : Others);

    /// <summary>The ms-settings: / .msc page that fixes/inspects this check, or null when there
    /// is none (e.g. ram-xmp/rebar).</summary>
    public static string? SettingsTargetOf(string id)
        => Table.TryGetValue(id, out var r) ? r.Target : (IsDeviceError(id) ? "devmgmt.msc" : null);
}

/// <summary>
/// Observable card for one checkup row. Rows go in with <see cref="CardState.Pending"/> + a plain
/// placeholder sentence as soon as the list of checks is known, without waiting until every check
/// has answered. The state then evolves live (Pending→Ok/Conseil/Attention/Inconnu). Finished OK
/// rows fold away; problems stay unfolded.
/// </summary>
public sealed partial class CheckCardViewModel : ObservableObject
{
    private readonly CheckupViewModel _owner;
    [ObservableProperty] private string _title;     // placeholder, then CheckResult.Title
    [ObservableProperty] private string _status;    // placeholder, then CheckResult.Status
    [ObservableProperty] private string _impact = "";
    [ObservableProperty] private string _howToFix = "";
    /// <summary>
    /// Changing State refreshes the label and the accessible name. ShowDetails and CanExpand are
    /// raised by hand in Apply.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPending), nameof(StateLabel), nameof(AccessibleName))]
    private CardState _state = CardState.Pending;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDetails), nameof(DetailsToggleText))]
    private bool _isExpanded = true;

    internal CheckCardViewModel(CheckupViewModel owner, string id, string title, int order)
    {
        _owner = owner;
        Id = id;
        Order = order;
        // Computed once from the id, which never changes, so HasSettingsTarget is constant for the
        // card's life.
        SettingsTarget = CheckupGroups.SettingsTargetOf(id);
        Title = title;
        // Only the "windows-updates" card gets the searching placeholder. Every other id gets the
        // generic one.
        Status = id == "windows-updates" ? "Recherche en cours…" : "Contrôle en cours…";
    }

    public string Id { get; }
    internal int Order { get; }
    public string Group => CheckupGroups.GroupOf(Id);

    public bool IsPending => State == CardState.Pending;
    public bool HasImpact => !string.IsNullOrWhiteSpace(Impact);
    public bool HasHowToFix => !string.IsNullOrWhiteSpace(HowToFix);

    /// <summary>
    /// What the folded/unfolded button shows: "Masquer le détail" when the card is open,
    /// "Afficher le détail" when it is folded away.
    /// </summary>
    public string DetailsToggleText => IsExpanded ? "Masquer le détail" : "Afficher le détail";

    /// <summary>Unfolded detail: hidden while still pending (the Status placeholder is enough).</summary>
    public bool ShowDetails => IsExpanded && !IsPending && (HasImpact || HasHowToFix || HasSettingsTarget);

    /// <summary>The chevron is only interactive on a decided card.</summary>
    public bool CanExpand => !IsPending;

    public string StateLabel => LabelOf(State);

    /// <summary>
    /// The default arm covers Pending and any value not listed, so the label is never empty.
    /// </summary>
    public static string LabelOf(CardState s) => s switch
    {
        CardState.Ok => "OK",
        CardState.Conseil => "Conseil",
        CardState.Attention => "À corriger",
        CardState.Inconnu => "Inconnu",
        _ => "En cours",
    };

    /// <summary>The ms-settings: / .msc page that fixes/inspects this card (null → button hidden).</summary>
    public string? SettingsTarget { get; }
    public bool HasSettingsTarget => SettingsTarget is not null;

    /// <summary>Button label: destination's friendly name.</summary>
    public string SettingsLabel => SettingsTarget is not null ? SystemTools.Label(SettingsTarget) : "";

    /// <summary>Full sentence for the UIA card element: "Title, State, Status".</summary>
    public string AccessibleName => $"{Title}, {StateLabel}, {Status}";

    /// <summary>Plain-text summary for the clipboard: title, state, status, then "Comment corriger" when present.</summary>
    public string CopyText
    {
        get
        {
            // CRLF separators give Windows-style line breaks on the clipboard. Example: "Mode Jeu
            // de Windows\r\nÉtat : OK, Activé".
            var sb = $"{Title}\r\nÉtat : {StateLabel}, {Status}";
            // HowToFix is trimmed so leading or trailing whitespace from the result does not end
            // up in the pasted text.
            return HasHowToFix ? sb + "\r\nComment corriger : " + HowToFix.Trim() : sb;
        }
    }

    /// <summary>Sort key once decided: the numeric value of the card state.</summary>
    internal int SortRank => (int)State;

    internal void Apply(CheckResult r)
    {
        // The first decided state sets the folding default: an OK card collapses, a problem
        // stays expanded. A later OK result collapses the card again.
        var wasPending = IsPending;
        Title = r.Title;
        // Null fields become "", so the properties stay non-null and the HasImpact/HasHowToFix
        // checks treat them as absent.
        Status = r.Status ?? "";
        Impact = r.Impact ?? "";
        HowToFix = r.HowToFix ?? "";
        // Any CheckState value not listed here, including a future one, becomes Inconnu rather
        // than throwing.
        State = r.State switch
        {
            CheckState.Ok => CardState.Ok,
            CheckState.Conseil => CardState.Conseil,
            CheckState.Attention => Id == CheckupGroups.VbsId ? CardState.Conseil : CardState.Attention,
            _ => CardState.Inconnu,
        };
        // The first decision folds an OK card and opens any other. After that, a non-OK result
        // keeps whatever fold the user chose, and an OK result always folds the card again.
        if (wasPending || State == CardState.Ok)
            IsExpanded = State != CardState.Ok;
        // These derived values depend on Impact, HowToFix or State, but the generated setters for
        // those fields do not notify them. Without these raises, bindings keep the values they had
        // while the card was pending.
        OnPropertyChanged(nameof(HasImpact));
        OnPropertyChanged(nameof(HasHowToFix));
        OnPropertyChanged(nameof(ShowDetails));
        OnPropertyChanged(nameof(CanExpand));
        OnPropertyChanged(nameof(CopyText));
        // Both commands are enabled through NotPending, so they have to be re-queried once State
        // leaves Pending. OpenSettings needs no refresh because its target is fixed when the card
        // is built.
        CopyCommand.NotifyCanExecuteChanged();
        ToggleDetailsCommand.NotifyCanExecuteChanged();
    }

    private bool NotPending() => !IsPending;

    [RelayCommand(CanExecute = nameof(NotPending))]
    private void ToggleDetails() => IsExpanded = !IsExpanded;

    /// <summary>Copies the finding as Title/State/Status plus the how-to-fix text.</summary>
    [RelayCommand(CanExecute = nameof(NotPending))]
    private void Copy() => _owner.Copy(this);

    [RelayCommand(CanExecute = nameof(HasSettingsTarget))]
    private void OpenSettings() => _owner.OpenSettings(this);
}

/// <summary>One titled group of cards (Mémoire, Windows, …) — the list's grouping field.</summary>
public sealed class CheckGroupViewModel
{
    public CheckGroupViewModel(string name, IReadOnlyList<CheckCardViewModel> cards)
    { Name = name; Cards = cards; }

    public string Name { get; }
    public IReadOnlyList<CheckCardViewModel> Cards { get; }

    /// <summary>"Mémoire, 2 contrôles" — the UIA group element's name.</summary>
    public string AccessibleName =>
        $"{Name}, {Cards.Count} contrôle{(Cards.Count > 1 ? "s" : "")}";
}
