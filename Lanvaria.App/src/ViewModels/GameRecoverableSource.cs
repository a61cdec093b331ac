using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Jeux inutilisés depuis longtemps sur le total récupérable. Le gain
/// est en lecture seule : le launcher fait le travail. Suit le même
/// contrat Changed que Applications et OrphanRecoverableSource.
/// </summary>
public sealed class GameRecoverableSource : IRecoverableSource, IMeasuredSource
{
    private readonly GamesViewModel _vm;

    public GameRecoverableSource(GamesViewModel vm)
    {
        _vm = vm;
        // Every RecoverableChanged from the view model is re-raised as Changed with this source as
        // sender, so listeners re-read Bytes and IsMeasured.
        _vm.RecoverableChanged += (_, _) =>
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Accent : « à libérer en désinstallant via le launcher · N Go ».
    /// Constante publique pour que la page l'utilise telle quelle, sans
    /// autre chaîne.
    /// </summary>
    public const string HintText =
        "à libérer en désinstallant via le launcher";

    public RiskLevel Risk => RiskLevel.Decide;

    public string Hint => HintText;

    /// <summary>
    /// Read live from the view model on each access, never cached here.
    /// </summary>
    public long Bytes => _vm.StaleBytes;

    /// <summary>
    /// Faux tant que la détection n'a pas fini : la carte du Tableau de bord
    /// l'utilise pour afficher « mesure incomplète » au lieu de présenter ce
    /// zéro comme une mesure établie.
    /// </summary>
    public bool IsMeasured => _vm.HasLoaded;

    public event EventHandler? Changed;
}
