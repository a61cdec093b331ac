using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Le dossier d'échange d'une opération élevée, tenu ouvert par handle côté enfant : il
/// contient <c>request.json</c> (écrit par le parent) et <c>result.json</c> (créé par
/// l'enfant). Le dossier ouvert doit être un vrai dossier dont le chemin réel est celui reçu ;
/// tant qu'il est tenu, il ne peut être ni renommé ni supprimé.
/// </summary>
public sealed class ElevatedRequestDirectory : IDisposable
{
    private const string RequestName = "request.json";
    private const string ResultName = "result.json";

    private readonly SafeFileHandle _handle;
    private readonly string _path;
    private SafeFileHandle? _result;
    private bool _resultCreated;

    private ElevatedRequestDirectory(SafeFileHandle handle, string path)
    {
        _handle = handle;
        _path = path;
    }

    /// <summary>
    /// Chemin réel (canonique, à lettre de lecteur) d'un dossier existant, ou <c>null</c> s'il
    /// n'en a pas (UNC, volume sans lettre). Le parent nomme ainsi le dossier de la requête
    /// comme l'enfant le retrouvera.
    /// </summary>
    public static string? FinalPathOf(string path)
    {
        using var h = HandleFs.OpenDirectory(path, forDelete: false);
        return HandleFs.FinalPath(h);
    }

    /// <summary>
    /// Ouvre le dossier de <paramref name="requestPath"/>, qui doit être un chemin absolu simple
    /// finissant par <c>request.json</c>. Lève une exception si le dossier est un lien, n'est pas
    /// un dossier, ou si son chemin réel diffère du chemin reçu.
    /// </summary>
    public static ElevatedRequestDirectory Open(string requestPath)
    {
        if (!ElevatedRequest.IsPlainAbsolute(requestPath))
            throw new InvalidDataException("Chemin de requête invalide.");
        int slash = requestPath.LastIndexOf('\\');
        if (!string.Equals(requestPath[(slash + 1)..], RequestName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Nom de requête inattendu.");
        // "C:\request.json" keeps the root's backslash: "C:\".
        string dir = slash == 2 ? requestPath[..3] : requestPath[..slash];

        var h = HandleFs.OpenDirectory(dir, forDelete: false);
        try
        {
            var tag = HandleFs.GetTag(h);
            if (!tag.IsDirectory || tag.IsReparsePoint)
                throw new IOException("Le dossier de la requête n'est pas un dossier ordinaire.");
            // A link anywhere along the path makes the real path differ from the one received.
            if (HandleFs.FinalPath(h) is not { } real || !HandleFs.SamePath(real, dir))
                throw new IOException("Le dossier de la requête n'est pas à l'emplacement annoncé.");
            return new ElevatedRequestDirectory(h, dir);
        }
        catch
        {
            h.Dispose();
            throw;
        }
    }

    private string Child(string name) => _path.EndsWith('\\') ? _path + name : _path + '\\' + name;

    /// <summary>
    /// Crée <c>result.json</c>, qui ne doit pas exister : un fichier déposé d'avance fait
    /// échouer la création. Le fichier reste ouvert jusqu'à <see cref="WriteResult"/>.
    /// </summary>
    public void CreateResult()
    {
        _result = HandleFs.CreateNewFile(Child(ResultName));
        _resultCreated = true;
    }

    /// <summary>Lit tous les octets de <c>request.json</c>, qui doit être un fichier ordinaire.</summary>
    public byte[] ReadRequest()
    {
        using var h = HandleFs.OpenRead(Child(RequestName));
        var tag = HandleFs.GetTag(h);
        if (tag.IsDirectory || tag.IsReparsePoint)
            throw new IOException("La requête n'est pas un fichier ordinaire.");
        var bytes = new byte[RandomAccess.GetLength(h)];
        int read = 0;
        while (read < bytes.Length)
        {
            int n = RandomAccess.Read(h, bytes.AsSpan(read), read);
            if (n == 0) throw new EndOfStreamException("La requête a été tronquée pendant la lecture.");
            read += n;
        }
        return bytes;
    }

    /// <summary>Écrit le résultat dans le fichier créé par <see cref="CreateResult"/>, puis le ferme.</summary>
    public void WriteResult(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var h = _result ?? throw new InvalidOperationException("Aucun résultat ouvert.");
        RandomAccess.Write(h, bytes, 0);
        RandomAccess.FlushToDisk(h);
        h.Dispose();
        _result = null;
    }

    /// <summary>
    /// Ferme et supprime le résultat créé par ce processus, pour qu'aucun résultat ne reste à
    /// lire après un refus. Ne lève jamais.
    /// </summary>
    public void DiscardResult()
    {
        _result?.Dispose();
        _result = null;
        if (_resultCreated) OwnFiles.TryDeleteFile(Child(ResultName));
    }

    public void Dispose()
    {
        _result?.Dispose();
        _result = null;
        _handle.Dispose();
    }
}
