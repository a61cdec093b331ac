using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanvaria.Core.Cleaning;

namespace Lanvaria.Core.Startup;

/// <summary>
/// Ce que l'UI demande à l'administrateur : basculer <paramref name="Enabled"/> pour
/// l'entrée <paramref name="Name"/> de la source <paramref name="Source"/>, identifiée par
/// l'empreinte <paramref name="CommandSha256"/> de sa commande. Seuls ces quatre scalaires
/// passent l'IPC — jamais un chemin ni une commande.
/// </summary>
/// <remarks>
/// Invariants vérifiés ICI parce que cette forme est le contrat du côté privilégié :
/// <list type="bullet">
///   <item>le nom doit passer <see cref="StartupToggler.IsValidName"/>,</item>
///   <item>la source doit être MACHINE (<see cref="StartupApproved.IsMachineSource"/>),</item>
///   <item>l'empreinte doit être un SHA-256 hexadécimal (<see cref="IsHash"/>).</item>
/// </list>
/// Refuser ici évite d'élever pour une demande vouée au refus.
/// </remarks>
public sealed record StartupToggleRequest(
    [property: JsonPropertyName("source")] StartupSource Source,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("commandSha256")] string CommandSha256)
{
    /// <summary>L'empreinte de la commande d'une entrée : les 64 chiffres hexadécimaux du SHA-256.
    /// Le format est la frontière de sûreté — un « 1 », une commande en clair ou un texte libre n'y
    /// rentrent pas.</summary>
    public static bool IsHash(string? hex) =>
        hex is { Length: 64 } && hex.All(char.IsAsciiHexDigit);

    /// <summary>Comparaison à temps constant de deux empreintes valides.</summary>
    public static bool HashMatches(string? a, string? b)
    {
        // Both sides must pass IsHash first, so each decodes to exactly 32 bytes. The comparison
        // is on bytes, so "ab…" and "AB…" match.
        if (!IsHash(a) || !IsHash(b))
            return false;
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(a!), Convert.FromHexString(b!));
    }

    /// <summary>La charge utile de la demande pour une entrée : source, nom, état voulu et
    /// empreinte de sa commande.</summary>
    public static JsonElement ToPayload(StartupEntry entry, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(entry);
        return ToPayload(entry.Source, entry.Name, enabled, entry.Identity);
    }

    /// <summary>Surcharge pure (sans registre) pour tester le canal sans machine.</summary>
    public static JsonElement ToPayload(StartupSource source, string name, bool enabled, string? identity)
    {
        if (!StartupApproved.IsMachineSource(source))
            throw new ArgumentException(
                "Seules les entrées communes passent par le mode administrateur.", nameof(source));
        if (!StartupToggler.IsValidName(name))
            throw new ArgumentException("Nom d'entrée invalide.", nameof(name));
        if (!IsHash(identity))
            throw new ArgumentException(
                "Identité de l'entrée requise (empreinte de 64 chiffres hexadécimaux, pas une commande).",
                nameof(identity));
        // Upper-casing gives the payload one canonical spelling of the hash. Parse normalises the
        // same way on the receiving side.
        return JsonSerializer.SerializeToElement(
            new StartupToggleRequest(source, name, enabled, identity!.ToUpperInvariant()),
            ElevatedRequest.Options);
    }

    /// <summary>Valide strictement en refusant les champs manquants. Un doute → exception.</summary>
    public static StartupToggleRequest Parse(JsonElement payload)
    {
        Wire? wire;
        // These are the failures a foreign payload can cause during deserialisation. Each is
        // rewrapped as InvalidDataException, the only type Execute turns into a refusal.
        try   { wire = JsonSerializer.Deserialize<Wire>(payload, ElevatedRequest.Options); }
        catch (Exception ex) when (ex is JsonException or NotSupportedException
                                       or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException("Demande de démarrage mal formée.", ex);
        }
        // Wire's nullable fields make an absent field null, so a missing "enabled" is refused
        // instead of being read as false.
        if (wire?.Source is not { } source || wire.Name is null
            || wire.Enabled is not { } enabled || wire.CommandSha256 is null)
            throw new InvalidDataException("Demande de démarrage incomplète.");
        // An integer outside the enum's members can still deserialise into StartupSource, so
        // IsDefined must run before the machine-source check.
        if (!Enum.IsDefined(source) || !StartupApproved.IsMachineSource(source))
            throw new InvalidDataException("Source refusée en mode administrateur.");
        if (!StartupToggler.IsValidName(wire.Name))
            throw new InvalidDataException("Nom d'entrée invalide.");
        if (!IsHash(wire.CommandSha256))
            throw new InvalidDataException("Empreinte de commande invalide.");
        // The hash is re-normalised so that requests built by ToPayload and by any other sender
        // look identical from here on.
        return new StartupToggleRequest(source, wire.Name, enabled, wire.CommandSha256.ToUpperInvariant());
    }

    /// <summary>Copie stricte et plate des 4 champs. Les types nullables sont voulus : l'absence d'un
    /// champ est une demande refusée, pas un <c>false</c>/<c>""</c> déduit.</summary>
    private sealed record Wire(
        [property: JsonPropertyName("source")] StartupSource? Source,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("enabled")] bool? Enabled,
        [property: JsonPropertyName("commandSha256")] string? CommandSha256);
}
