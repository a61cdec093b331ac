using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Une entrée de démarrage dans la liste graphique. Elle présente les données utiles en clair et
/// porte le verrou : une entrée <see cref="StartupEntry.DoNotDisable"/> encore active ne se
/// désactive pas par l'interrupteur.
/// </summary>
public sealed partial class StartupRowViewModel : ObservableObject
{
    public const string AdminToolTip = "Demandera les droits d'administrateur";

    public const string UnverifiableText = "Entrée non vérifiable : actualise la liste";

    private readonly StartupViewModel _owner;

    /// <summary>L'entrée lue dans Windows. La remplacer rafraîchit tout ce que la ligne en tire.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEnabled), nameof(StateText), nameof(IsSwitchLocked), nameof(CanDisableAnyway),
        nameof(AccessibleName), nameof(Command), nameof(IsTargetMissing), nameof(IsTargetUnverified), nameof(PublisherText),
        nameof(IsUnverifiable), nameof(SwitchToolTip), nameof(SwitchHelpText), nameof(Title), nameof(SourceLine))]
    private StartupEntry _entry;

    /// <summary>L'exécutable est introuvable : la ligne le dit, plutôt que de le montrer en rouge.</summary>
    public bool IsTargetMissing => Entry.ExecutableExists == false;

    /// <summary>Le chemin de l'exécutable n'a pas pu être contrôlé.</summary>
    public bool IsTargetUnverified => Entry.ExecutableExists == null;

    /// <summary>La cible montrée dans la ligne : l'éditeur, puis le nom du fichier. Jamais la commande brute.</summary>
    public string PublisherText
    {
        get
        {
            // Blank or whitespace parts become null so the filter below drops them, leaving no
            // stray separator.
            string? file = string.IsNullOrWhiteSpace(Entry.ExecutablePath)
                ? null
                : System.IO.Path.GetFileName(Entry.ExecutablePath);
            // Only the publisher is trimmed. The file name is taken as GetFileName returns it.
            string? publisher = string.IsNullOrWhiteSpace(Entry.Publisher) ? null : Entry.Publisher.Trim();

            // With only a path such as C:\Tools\app.exe, this gives "app.exe". With neither part,
            // it gives "" and HasPublisher is false.
            return string.Join(" · ", new[] { publisher, file }.Where(s => !string.IsNullOrEmpty(s)));
        }
    }

    /// <summary>Vrai quand la ligne a quelque chose à montrer comme éditeur ou cible.</summary>
    public bool HasPublisher => PublisherText.Length > 0;

    internal StartupRowViewModel(StartupViewModel owner, StartupEntry entry)
    {
        _owner = owner;
        // The generated setter raises every dependent property listed on the field, so all of them
        // read this entry from the start.
        Entry = entry;
    }

    public string Name => Entry.Name;

    /// <summary>Le nom lisible de l'entrée.</summary>
    public string Title => Entry.DisplayName;

    public string Command => Entry.Command;

    public StartupSource Source => Entry.Source;

    /// <summary>État lu dans Windows.</summary>
    public bool IsEnabled => Entry.Enabled;

    public string StateText => IsEnabled ? "Activée" : "Désactivée";

    public string SourceLabel => SourceLabelOf(Source);

    /// <summary>
    /// Le lieu de l'entrée. Pour une tâche planifiée, le dossier du Planificateur qui la contient
    /// suit l'intitulé ; pour le reste, l'intitulé seul.
    /// </summary>
    public string SourceLine
    {
        get
        {
            // Only scheduled tasks carry a folder in their name. Other sources show the label
            // alone.
            if (!IsTask) return SourceLabel;

            // A trailing backslash is dropped first, so a name ending in one still splits on its
            // last real segment.
            string path = (Name ?? "").TrimEnd('\\');
            int slash = path.LastIndexOf('\\');
            // For "\A\B\Task" the slash is at 4, giving label + " · \A\B". A root task "\Task" has
            // its slash at 0 and shows the label alone, as does a name with no slash.
            return slash <= 0 ? SourceLabel : SourceLabel + " · " + path[..slash];
        }
    }

    /// <summary>
    /// Intitulé FR de l'origine : en utilisateur ou pour tous, au registre, comme fichier de
    /// démarrage ou comme tâche planifiée.
    /// </summary>
    public static string SourceLabelOf(StartupSource s) => s switch
    {
        StartupSource.RunHkcu            => "Registre (utilisateur)",
        StartupSource.RunHklm            => "Registre (tous les utilisateurs)",
        StartupSource.RunHklm32          => "Registre (tous les utilisateurs)",
        StartupSource.DossierUtilisateur => "Dossier Démarrage",
        StartupSource.DossierCommun      => "Dossier Démarrage (tous les utilisateurs)",
        StartupSource.TachePlanifiee     => "Tâche planifiée",
        _                                => s.ToString(),
    };

    /// <summary>L'entrée est une tâche planifiée.</summary>
    public bool IsTask => Source == StartupSource.TachePlanifiee;

    /// <summary>La ligne porte un interrupteur : entrée basculable qui n'est pas une tâche planifiée.</summary>
    public bool HasSwitch => Entry.CanToggle && !IsTask;

    /// <summary>
    /// The owner's CanStartToggle also blocks the switch while another order is running. This is
    /// re-read only when RefreshCommands is called.
    /// </summary>
    private bool CanToggle() => HasSwitch && !IsUnverifiable && !IsSwitchLocked && _owner.CanStartToggle;

    /// <summary>Active ou désactive l'entrée depuis l'interrupteur.</summary>
    [RelayCommand(CanExecute = nameof(CanToggle))]
    private void Toggle()
    {
        _owner.ToggleFromSwitch(this);
    }

    /// <summary>Ouvre l'entrée dans le Planificateur de tâches, sans la modifier.</summary>
    [RelayCommand]
    private void OpenTaskScheduler()
    {
        _owner.OpenTaskScheduler(this);
    }

    /// <summary>Message propre à cette ligne : action réussie ou refus. Vide par défaut.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))]
    private string? _message;

    /// <summary>L'entrée est en cours d'activation ou de désactivation.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Entrée non vérifiable : son identité n'est pas une empreinte. La ligne demande d'actualiser
    /// la liste avant tout changement.
    /// </summary>
    public bool IsUnverifiable => HasSwitch && !StartupToggleRequest.IsHash(Entry.Identity);

    /// <summary>Élévation demandée : emplacements communs à la machine. L'icône de bouclier le montre avant le clic.</summary>
    public bool RequiresAdmin => StartupApproved.IsMachineSource(Source);

    /// <summary>Bouclier UAC visible seulement pour les entrées machine désactivables.</summary>
    public bool ShowsAdminShield => HasSwitch && RequiresAdmin;

    /// <summary>L'entrée est marquée à ne pas désactiver.</summary>
    public bool IsDoNotDisable => Entry.DoNotDisable;

    /// <summary>Pourquoi la ligne ne se désactive pas. Nul quand <see cref="IsDoNotDisable"/> ne tient pas.</summary>
    public string? DoNotDisableReason => IsDoNotDisable ? Entry.Why : null;

    /// <summary>L'interrupteur est verrouillé quand l'entrée ne se désactive pas et qu'elle est encore active.</summary>
    public bool IsSwitchLocked => HasSwitch && IsDoNotDisable && IsEnabled;

    /// <summary>Une entrée verrouillée peut être désactivée malgré tout, si elle est vérifiable.</summary>
    public bool CanDisableAnyway => IsSwitchLocked && !IsUnverifiable;

    /// <summary>Désactive malgré le verrou une entrée verrouillée et vérifiable.</summary>
    [RelayCommand(CanExecute = nameof(CanDisableAnywayNow))]
    private void DisableAnyway()
    {
        // The task goes to the owner's Track instead of being awaited, so the command returns at
        // once.
        _owner.Track(_owner.DisableAnywayAsync(this));
    }

    /// <summary>
    /// This is the same owner gate as the switch, so no forced disable starts while another order
    /// runs.
    /// </summary>
    private bool CanDisableAnywayNow() => CanDisableAnyway && _owner.CanStartToggle;

    public string SwitchToolTip
    {
        get
        {
            // The lock is checked before the unverifiable state, so a locked row always shows why
            // it is locked. A generic recommendation covers an empty reason.
            if (IsSwitchLocked)
                return "Verrouillée : " + (string.IsNullOrWhiteSpace(DoNotDisableReason)
                    ? "Lanvaria recommande de la laisser active."
                    : DoNotDisableReason);

            if (IsUnverifiable)
                return UnverifiableText;

            return StateText;
        }
    }

    public string SwitchHelpText
    {
        get
        {
            // This returns an empty string rather than null when there is no reason.
            if (IsSwitchLocked)
                return DoNotDisableReason ?? "";

            if (IsUnverifiable)
                return UnverifiableText;

            return "";
        }
    }

    /// <summary>
    /// Une entrée signalée comme suspecte reste à lire avant d'être désactivée. Ce n'est pas un
    /// verrou.
    /// </summary>
    public bool IsSuspicious => Entry.SuspiciousName;

    /// <summary>La raison du signalement, pour l'afficher à côté de l'entrée.</summary>
    public string? SuspiciousReason => IsSuspicious ? Entry.Why : null;

    /// <summary>Le texte lu par le lecteur d'écran : ce qui est lu, où c'est lu, et ce qui est signalé.</summary>
    public string AccessibleName => $"{Title}, {StateText}, {SourceLine}" +
        (IsDoNotDisable ? ", ne pas désactiver" : "") +
        (IsSuspicious ? ", nom suspect" : "");

    /// <summary>La note de l'entrée ; à défaut, sa raison, sauf quand elle est déjà affichée à part.</summary>
    public string? Note => Entry.Note ?? ((IsDoNotDisable || IsSuspicious) ? null : Entry.Why);

    /// <summary>Vrai quand la ligne a une note à montrer.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);

    /// <summary>Nom accessible de l'interrupteur, lu par le lecteur d'écran.</summary>
    public string SwitchName => $"Activer/désactiver {Title} au démarrage";

    public string DisableAnywayName => $"Désactiver {Title} quand même";

    /// <summary>Action réussie ou refus : ligne par ligne, pas en titre, pour rester près de ce qui a été fait.</summary>
    public bool HasMessage => !string.IsNullOrWhiteSpace(Message);

    /// <summary>Annonce l'état de l'entrée sans attendre le reste du groupe.</summary>
    internal void ShowConfirmedState()
    {
        // Only IsEnabled is raised here, so the row's state can be announced before its group is
        // refreshed.
        OnPropertyChanged(nameof(IsEnabled));
    }

    /// <summary>Remplace l'entrée sans reconstruire la ligne, puis rafraîchit l'état et les commandes.</summary>
    internal void Update(StartupEntry entry)
    {
        // The entry is replaced before the commands are refreshed, so CanExecute reads the new
        // lock and identity.
        Entry = entry;
        ShowConfirmedState();
        RefreshCommands();
    }

    /// <summary>Relaie l'état de l'ordre courant vers l'interrupteur et le repli.</summary>
    internal void RefreshCommands()
    {
        // Commands do not re-query CanExecute on their own when Entry or the owner's gate changes.
        ToggleCommand.NotifyCanExecuteChanged();
        DisableAnywayCommand.NotifyCanExecuteChanged();
    }
}
