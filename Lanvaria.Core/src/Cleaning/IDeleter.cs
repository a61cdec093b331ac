namespace Lanvaria.Core.Cleaning;

/// <summary>Méthode de suppression d'une entrée vérifiée.</summary>
public interface IDeleter
{
    DeleteMethod Method { get; }

    DeleteMethod Delete(VerifiedEntry entry);

    string? UnavailableReason => null;

    /// <summary>
    /// By default whole trees are refused, so entries go one by one unless an implementation
    /// overrides this.
    /// </summary>
    bool CanSendWholeTree(string path, long size) => false;
}
