/*
 * An interface writes a StartupApproved byte array for a hive, subkey and value name;
 * ToggleOutcome lists four results.
 */
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>Écriture du drapeau StartupApproved.</summary>
public interface IRegistryWriter
{
    void SetStartupApproved(Hive hive, string subKey, string name, byte[] value);
}

public enum ToggleOutcome
{
    Ok,
    RequiresAdmin,
    NotToggleable,
    Failed,
}
