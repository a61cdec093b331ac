using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>Toggle wired to the real registry for the interactive user.</summary>
public sealed class StartupToggleService : IStartupToggleService
{
    private readonly Lazy<StartupToggler> _toggler;

    /// <summary>
    /// The registry toggler is built on the first Set, so creating the service touches nothing.
    /// </summary>
    public StartupToggleService(Func<StartupToggler> toggler) => _toggler = new Lazy<StartupToggler>(toggler);

    public static StartupToggleService ForThisMachine() => new(() => new StartupToggler(
        new StartupApprovedRegistryWriter(), new WindowsRegistryReader(), new WindowsStartupFiles()));

    /// <summary>Any unexpected throw becomes an explicit failure result.</summary>
    public ToggleResult Set(StartupEntry entry, bool enabled)
    {
        // This also catches a failure while building the toggler, so callers always get a result.
        try { return _toggler.Value.Set(entry, enabled); }
        catch (Exception) { return ToggleResult.Failed("erreur inattendue, rien n'a été changé."); }
    }
}
