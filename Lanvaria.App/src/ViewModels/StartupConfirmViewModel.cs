using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Contenu de la confirmation du démarrage : changement de l'état au démarrage d'une entrée, ou
/// désactivation malgré des raisons de ne pas y toucher — y compris le voyant de sécurité pour
/// qu'un clic ne puisse pas fermer l'entrée par accident.
/// </summary>
/// <remarks>
/// Le même contenu sert à la fenêtre modale et au volet latéral : l'hôte traduit CloseRequested en
/// résultat de fenêtre ou en choix du volet.
/// </remarks>
public sealed partial class StartupConfirmViewModel : ObservableObject
{
    /// <summary>Remarque des entrées exigeant les droits administrateur (commune à l'activation et la désactivation).</summary>
    public const string AdminMessage =
        "Windows va demander les droits d'administrateur pour modifier cette entrée, commune à tous les utilisateurs.";

    /// <summary>Remarque là où la désactivation est bien une bascule réversible.</summary>
    public const string ReversibleText =
        "Lanvaria la désactive comme le Gestionnaire des tâches : l'entrée reste en place et se réactive d'un clic.";

    /// <summary>
    /// The constructor is private, so instances come only from Admin and DisableAnyway. Admin never
    /// has a warning. DisableAnyway always has one, and keeps installRemark only when requiresAdmin
    /// is true.
    /// </summary>
    private StartupConfirmViewModel(string title, string message, string? warning, string confirmLabel,
        string? remark = null)
    {
        // The title is the question shown to the user, built by the factory methods.
        Title = title;
        Message = message;
        Warning = warning;
        ConfirmLabel = confirmLabel;
        Remark = remark;
    }

    /// <summary>Changer l'état au démarrage d'une entrée qui le peut : une ligne, un choix.</summary>
    /// <param name="installRemark">Remarque jointe aux entrées de sous-groupe : installations à traiter ensemble.</param>
    public static StartupConfirmViewModel Admin(string name, bool enable, string? installRemark = null) =>
        new($"{(enable ? "Activer" : "Désactiver")} « {name} » au démarrage ?",
            AdminMessage,
            null,
            enable ? "Activer au démarrage" : "Désactiver au démarrage",
            installRemark);

    /// <summary>
    /// Désactiver une entrée déconseillée ou marquée critique : voyant de sécurité montrant les raisons,
    /// libellé dédié ; la remarque d'exécution annonce l'UAC à l'avance pour les entrées exigeant les
    /// droits administrateur.
    /// </summary>
    public static StartupConfirmViewModel DisableAnyway(string name, string reason, bool requiresAdmin,
        string? installRemark = null) =>
        new($"Désactiver « {name} » quand même ?",
            requiresAdmin
                ? ReversibleText + " " + AdminMessage
                : ReversibleText,
            string.IsNullOrWhiteSpace(reason)
                ? "Lanvaria recommande de laisser cette entrée active."
                : reason,
            DisableAnywayText,
            requiresAdmin ? installRemark : null);

    /// <summary>Libellé du bouton de la confirmation des entrées déconseillées ou critiques.</summary>
    public const string DisableAnywayText = "Désactiver quand même";

    /// <summary>Question posée à l'utilisateur.</summary>
    public string Title { get; }

    /// <summary>Ce qu'il se passera : ce que devient l'entrée et la remarque d'exécution (UAC).</summary>
    public string Message { get; }

    /// <summary>Explication affichée dans le voyant de sécurité (toujours présent sur le chemin déconseillé / critique) ; vide sinon.</summary>
    public string? Warning { get; }

    /// <summary>Le voyant de sécurité est affiché (il accompagne le chemin déconseillé ou critique).</summary>
    public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

    /// <summary>Remarque discrète (installation à traiter). Absente ailleurs.</summary>
    public string? Remark { get; }

    /// <summary>La remarque discrète est affichée.</summary>
    public bool HasRemark => !string.IsNullOrWhiteSpace(Remark);

    /// <summary>Libellé du bouton de validation (toujours déclenché par l'utilisateur, jamais par défaut).</summary>
    public string ConfirmLabel { get; }

    /// <summary>Vrai si l'utilisateur a demandé l'action ; l'hôte le lit à la fermeture de la confirmation.</summary>
    public bool IsConfirmed { get; private set; }

    /// <summary>Demande de fermeture de la confirmation (fenêtre modale ou volet latéral).</summary>
    public event EventHandler<bool>? CloseRequested;

    [RelayCommand]
    private void Confirm()
    {
        // IsConfirmed is set before raising the event, so a host that reads it in its handler sees
        // the final choice.
        IsConfirmed = true;
        // With no subscriber, only IsConfirmed changes and nothing closes.
        CloseRequested?.Invoke(this, true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Reset explicitly, so an instance confirmed earlier reports false after a cancel.
        IsConfirmed = false;
        CloseRequested?.Invoke(this, false);
    }
}
