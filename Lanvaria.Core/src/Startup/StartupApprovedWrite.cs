using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Le garde-fou de toute écriture <c>StartupApproved</c> : seule une des clés
/// <see cref="StartupApproved.TryApprovedLocation"/>, un nom d'entrée valide et une valeur telle que
/// <see cref="StartupApproved.Build"/> la forme.
/// </summary>
public static class StartupApprovedWrite
{
    /// <summary>Vérifie la cible et la valeur ; renvoie la sous-clé à écrire, dans son orthographe de référence.</summary>
    /// <exception cref="ArgumentException">Clé, nom ou valeur refusés : rien ne doit être écrit.</exception>
    public static string Validate(Hive hive, string subKey, string name, byte[]? value)
    {
        string? key = null;
        foreach (var source in Enum.GetValues<StartupSource>())
            if (StartupApproved.TryApprovedLocation(source, out var h, out var k) && h == hive
                && string.Equals(k, subKey, StringComparison.OrdinalIgnoreCase))
                key = k;
        if (key is null)
            throw new ArgumentException("Clé StartupApproved non admise : " + subKey, nameof(subKey));
        if (!StartupToggler.IsValidName(name))
            throw new ArgumentException("Nom d'entrée invalide.", nameof(name));
        if (value is not { Length: 12 } || value[0] is not (0x02 or 0x03))
            throw new ArgumentException("Valeur StartupApproved invalide (12 octets, 02 ou 03 en tête).", nameof(value));
        return key;
    }
}
