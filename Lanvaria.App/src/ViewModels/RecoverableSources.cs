using Lanvaria.App.Services;
using Lanvaria.Core.Common;

namespace Lanvaria.App.ViewModels;

/// <summary>Les caches d'un niveau de risque, mesurés par la dernière analyse des caches.</summary>
public sealed class CacheRecoverableSource : IRecoverableSource, IMeasuredSource
{
    private readonly CleaningSession _session;

    public CacheRecoverableSource(CleaningSession session, RiskLevel risk)
    {
        _session = session;
        Risk = risk;
        // The findings change only at the end of a cache scan.
        _session.FindingsChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public RiskLevel Risk { get; }

    public string? Hint => null;

    public long Bytes => _session.Recoverable(Risk);

    public bool IsMeasured => _session.HasScanned;

    public event EventHandler? Changed;
}

/// <summary>Les restes de logiciels d'un niveau de risque, mesurés par la dernière recherche.</summary>
public sealed class LeftoverRecoverableSource : IRecoverableSource, IMeasuredSource
{
    private readonly LeftoversViewModel _vm;

    public LeftoverRecoverableSource(LeftoversViewModel vm, RiskLevel risk)
    {
        _vm = vm;
        Risk = risk;
        _vm.RecoverableChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public RiskLevel Risk { get; }

    public string? Hint => null;

    public long Bytes => _vm.Recoverable(Risk);

    public bool IsMeasured => _vm.HasScanned;

    public event EventHandler? Changed;
}

/// <summary>
/// Doublons, archives déjà extraites et vieux installeurs : chaque fichier se décide un par un,
/// d'où le niveau « à décider ».
/// </summary>
public sealed class DuplicateRecoverableSource : IRecoverableSource, IMeasuredSource
{
    private readonly DuplicatesViewModel _vm;

    public DuplicateRecoverableSource(DuplicatesViewModel vm)
    {
        _vm = vm;
        _vm.RecoverableChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
    }

    public RiskLevel Risk => RiskLevel.Decide;

    public string? Hint => null;

    public long Bytes => _vm.Recoverable();

    public bool IsMeasured => _vm.HasMeasured;

    public event EventHandler? Changed;
}
