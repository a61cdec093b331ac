using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// La requête fermée passée au processus élevé : sa forme JSON, son hachage SHA-256 et sa
/// lecture stricte. Le parent écrit et hache les octets ; l'enfant vérifie le hachage sur les
/// mêmes octets avant de les analyser.
/// </summary>
public static class ElevatedRequest
{
    /// <summary>
    /// The one set of options for every document that crosses the elevation boundary: the request,
    /// its payloads and the result. Property names are camel case; enums travel as numbers.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>Hachage SHA-256 des octets, en 64 chiffres hexadécimaux majuscules.</summary>
    public static string HashBytes(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Vrai si <paramref name="expectedHash"/> est un SHA-256 hexadécimal égal à celui des
    /// octets. La comparaison porte sur les octets décodés, à temps constant, sans tenir compte
    /// de la casse.
    /// </summary>
    public static bool HashMatches(byte[] bytes, string? expectedHash)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        if (expectedHash is not { Length: 64 } || !expectedHash.All(char.IsAsciiHexDigit))
            return false;
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(bytes), Convert.FromHexString(expectedHash));
    }

    /// <summary>
    /// Lit une requête. Un document illisible, un type absent ou une charge absente lèvent
    /// <see cref="InvalidDataException"/>.
    /// </summary>
    public static ElevatedOperation Parse(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ElevatedOperation? op;
        try { op = JsonSerializer.Deserialize<ElevatedOperation>(bytes, Options); }
        catch (JsonException ex) { throw new InvalidDataException("Requête mal formée.", ex); }
        if (op is null || string.IsNullOrWhiteSpace(op.Kind)
            || op.Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            throw new InvalidDataException("Requête incomplète.");
        return op;
    }

    /// <summary>
    /// Lit la charge d'un nettoyage. Des listes absentes ou un identifiant ou chemin vide lèvent
    /// <see cref="InvalidDataException"/> ; les chemins restent à reconnaître par les règles.
    /// </summary>
    public static CleanRequest ParseCleanRequest(JsonElement payload)
    {
        CleanRequest? request;
        try { request = payload.Deserialize<CleanRequest>(Options); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            throw new InvalidDataException("Demande de nettoyage mal formée.", ex);
        }
        if (request?.RuleIds is null || request.Paths is null
            || request.RuleIds.Any(string.IsNullOrEmpty) || request.Paths.Any(string.IsNullOrEmpty))
            throw new InvalidDataException("Demande de nettoyage incomplète.");
        return request;
    }

    /// <summary>
    /// Vrai pour un chemin absolu à lettre de lecteur que la normalisation Win32 laisse tel quel :
    /// <c>X:\</c> puis des segments non vides séparés par un seul antislash, sans <c>.</c> ni
    /// <c>..</c>, sans caractère interdit, ni point ou espace final. <c>C:\Users\a</c> passe ;
    /// <c>C:\Users\..\a</c>, <c>C:/a</c>, <c>C:a</c>, <c>\\srv\a</c> et <c>C:\a\</c> non.
    /// </summary>
    public static bool IsPlainAbsolute(string? path)
    {
        if (path is null || path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || path[2] != '\\')
            return false;
        if (path.Length == 3) return true;
        foreach (var segment in path[3..].Split('\\'))
        {
            if (segment.Length == 0 || segment is "." or ".." || segment.EndsWith('.') || segment.EndsWith(' '))
                return false;
            if (segment.Any(c => c < ' ' || c is ':' or '*' or '?' or '"' or '<' or '>' or '|' or '/'))
                return false;
        }
        return true;
    }
}
