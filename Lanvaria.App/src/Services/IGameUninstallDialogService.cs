using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Services;

/// <summary>Montre la confirmation de désinstallation d'un jeu.</summary>
public interface IGameUninstallDialogService
{
    /// <summary>Vrai seulement si l'utilisateur a confirmé.</summary>
    Task<bool> ConfirmAsync(GameUninstallConfirmViewModel dialog);
}
