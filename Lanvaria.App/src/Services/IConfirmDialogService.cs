using Lanvaria.App.ViewModels;

namespace Lanvaria.App.Services;

/// <summary>Montre la confirmation d'un nettoyage.</summary>
public interface IConfirmDialogService
{
    /// <summary>Vrai si l'utilisateur a confirmé.</summary>
    Task<bool> ShowAsync(CleanConfirmViewModel dialog);
}
