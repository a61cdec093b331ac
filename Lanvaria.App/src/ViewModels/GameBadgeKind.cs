namespace Lanvaria.App.ViewModels;

/// <summary>Ce qu'un badge de jeu signale.</summary>
public enum GameBadgeKind
{
    /// <summary>Pas lancé depuis le seuil de mois des paramètres.</summary>
    Stale,

    /// <summary>Le même jeu, installé aussi via un autre launcher.</summary>
    InstalledTwice,

    /// <summary>Une autre version du même jeu est installée.</summary>
    Duplicate,

    /// <summary>Serveur de test d'un jeu lui aussi installé.</summary>
    TestServer,

    UpdatePending,
    Installing,

    // Les trois suivants demandent l'attention (GameBadge.IsAttention).
    Recovering,
    Interrupted,
    Partial,
}
