/*
 * Declares startup sources and categories, plus a probe state enum visible only inside this
 * assembly; each enum's first member is its default.
 */
namespace Lanvaria.Core.Startup;

/// <summary>Les sources de démarrage.</summary>
public enum StartupSource
{
    RunHkcu,
    RunHklm,
    RunHklm32,
    DossierUtilisateur,
    DossierCommun,
    TachePlanifiee,
}

public enum StartupCategory { Launcher, Overlay, Outil, Indispensable, Inconnu }

internal enum ProbeState
{
    Local,
    Network,
    NonStandard,
}
