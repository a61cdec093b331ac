using Microsoft.Win32;

namespace Lanvaria.Core.Common;

/// <summary>
/// Lecture du registre Windows réel.
/// Les vues Registry64/Registry32 sont explicites : la vue par défaut dépend
/// de l'architecture du processus.
/// </summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    private static RegistryKey OpenBase(Hive h) => h switch
    {
        Hive.LocalMachine64 => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64),
        Hive.LocalMachine32 => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32),
        Hive.CurrentUser    => RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,  RegistryView.Default),
        _ => throw new ArgumentOutOfRangeException(nameof(h)),
    };

    private static RegistryKey? Open(RegistryKey baseKey, string key)
        => string.IsNullOrEmpty(key) ? null : baseKey.OpenSubKey(key);

    /// <summary>
    /// Noms des sous-clés immédiates.
    /// </summary>
    public IReadOnlyList<string> SubKeyNames(Hive h, string key)
    {
        using var b = OpenBase(h);
        using var k = Open(b, key);
        // A missing or unopenable key gives an empty list, not an exception.
        return k is null ? Array.Empty<string>() : k.GetSubKeyNames();
    }

    /// <summary>
    /// Noms des valeurs de la clé.
    /// </summary>
    public IReadOnlyList<string> ValueNames(Hive h, string key)
    {
        using var b = OpenBase(h);
        using var k = Open(b, key);
        return k is null ? Array.Empty<string>() : k.GetValueNames();
    }

    /// <inheritdoc />
    public string? GetValueKind(Hive h, string key, string name)
    {
        using var b = OpenBase(h);
        using var k = Open(b, key);
        // Non-string values such as REG_DWORD return null here. DoNotExpandEnvironmentNames leaves
        // %VAR% unexpanded, so REG_EXPAND_SZ is read raw.
        if (k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) is not string)
            return null;
        return k.GetValueKind(name) switch
        {
            RegistryValueKind.String => "REG_SZ",
            RegistryValueKind.ExpandString => "REG_EXPAND_SZ",
            _ => null,
        };
    }

    /// <summary>
    /// Valeur nommée, ou null si absente : sentinelle explicite — nous lisons
    /// également des REG_DWORD, légitimement zéro.
    /// </summary>
    public object? GetValue(Hive h, string key, string name)
    {
        using var b = OpenBase(h);
        using var k = Open(b, key);
        // Values are returned unexpanded, as in GetValueKind.
        return k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
    }
}
