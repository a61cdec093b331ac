using Microsoft.Win32;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Gestion de l'état activé/désactivé des démarrages, au moyen de la valeur <c>StartupApproved</c>
/// que Windows consulte pour savoir si l'élément doit s'exécuter.
/// </summary>
/// <remarks>
/// Les valeurs <c>StartupApproved</c> sont des blobs de 12 octets : un octet d'état en tête (2 = activé,
/// 3 = désactivé) et, pour un élément désactivé, le FILETIME de désactivation.
/// </remarks>
public static class StartupApproved
{
    /// <summary>Sous-clé Run, relative à la ruche.</summary>
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Un élément est compté actif quand sa valeur manque, est vide ou que son premier octet est pair.
    /// </summary>
    public static bool IsEnabled(byte[]? value)
        => value is null || value.Length == 0 || (value[0] & 0x01) == 0;

    /// <summary>
    /// Construit la valeur <c>StartupApproved</c> de 12 octets : activé = premier octet 02, le reste à zéro ;
    /// désactivé = premier octet 03 et FILETIME (UTC) de désactivation aux octets 4 à 11.
    /// </summary>
    public static byte[] Build(bool enabled, DateTime nowUtc)
    {
        var value = new byte[12];
        if (enabled)
        {
            value[0] = 0x02; // octet d'activation
            return value;
        }

        value[0] = 0x03; // octet de désactivation
        // A Local instant is converted to UTC. An Unspecified one is only relabelled as UTC,
        // without any shift, so the caller must already be passing UTC there or the stored time is
        // off by the local offset.
        var instant = nowUtc.Kind == DateTimeKind.Local
            ? nowUtc.ToUniversalTime()
            : DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc); // FILETIME = temps UTC ; un instant Unspecified est réputé UTC
        // ToFileTimeUtc gives 100-ns ticks since 1601. The 8 bytes, in machine byte order, fill
        // positions 4 to 11 and end the 12-byte buffer exactly.
        BitConverter.GetBytes(instant.ToFileTimeUtc()).CopyTo(value, 4);
        return value; // octets 1 à 3 laissés à zéro
    }

    /// <summary>
    /// Localisation de la clé <c>StartupApproved</c> pour une source de démarrage.
    /// </summary>
    /// <returns>
    /// false pour une source sans clé <c>StartupApproved</c>.
    /// </returns>
    public static bool TryApprovedLocation(StartupSource source, out Hive hive, out string subKey)
    {
        (hive, subKey) = source switch
        {
            StartupSource.RunHkcu => (Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"),
            StartupSource.RunHklm => (Hive.LocalMachine64, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"),
            StartupSource.RunHklm32 => (Hive.LocalMachine64, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32"),
            StartupSource.DossierUtilisateur => (Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"),
            StartupSource.DossierCommun => (Hive.LocalMachine64, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"),
            _ => (Hive.LocalMachine64, ""),
        };
        // The default arm yields an empty subkey, so the length alone tells whether the source has
        // a key. The hive out value means nothing when this returns false.
        return subKey.Length > 0;
    }

    /// <summary>
    /// Ruche de la clé Run pour une source Run ; false pour les autres sources.
    /// </summary>
    public static bool TryRunLocation(StartupSource source, out Hive hive)
    {
        (hive, var present) = source switch
        {
            StartupSource.RunHkcu => (Hive.CurrentUser, true),
            StartupSource.RunHklm => (Hive.LocalMachine64, true),
            StartupSource.RunHklm32 => (Hive.LocalMachine32, true),
            _ => (Hive.LocalMachine64, false),
        };
        // For non-Run sources the hive out value is a placeholder and must not be used.
        return present;
    }

    /// <summary>Vrai pour les sources de niveau machine.</summary>
    public static bool IsMachineSource(StartupSource s) => s is StartupSource.RunHklm
        or StartupSource.RunHklm32 or StartupSource.DossierCommun;
}

/// <summary>Écrit les valeurs <c>StartupApproved</c> dans la vue 64 bits du registre.</summary>
public sealed class StartupApprovedRegistryWriter() : IRegistryWriter
{
    /// <summary>
    /// Valide la cible puis écrit la valeur binaire, en créant la sous-clé au besoin.
    /// </summary>
    public void SetStartupApproved(Hive hive, string subKey, string name, byte[]? value)
    {
        // Copying first means the bytes that are validated are the same bytes that are written,
        // even if the caller's array changes afterwards.
        var bytes = value == null ? null : (byte[])value.Clone();
        // The key actually written is the one returned by Validate, not subKey as passed.
        var key = StartupApprovedWrite.Validate(hive, subKey, name, bytes);
        // Every hive other than CurrentUser, LocalMachine32 included, maps to HKLM in the 64-bit
        // view.
        using var chosenHive = RegistryKey.OpenBaseKey(hive == Hive.CurrentUser
            ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Registry64);
        // Opens the key if it exists and creates it otherwise.
        using var writable = chosenHive.CreateSubKey(key, true)
            ?? throw new IOException("Clé StartupApproved inaccessible.");
        writable.SetValue(name, bytes, RegistryValueKind.Binary);
    }
}
