using System;
using Microsoft.Win32.SafeHandles;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// Candidat vérifié sous verrou (F5.5 c.3, c.6). Le handle appartient à
/// l'appelant jusqu'à la consommation.
/// </summary>
public sealed class VerifiedEntry
{
    public VerifiedEntry(string path, SafeFileHandle handle, bool isDirectory,
        long size, bool wholeTree, long? capacitySize = null)
    {
        // CapacitySize never falls below Size: size 4096 with capacity 1000 gives 4096, and a null
        // capacity gives Size.
        CapacitySize = Math.Max(size, capacitySize ?? size);
        Path = path; Handle = handle; IsDirectory = isDirectory; Size = size;
        WholeTree = wholeTree;
    }
    public long CapacitySize { get; }
    public string Path { get; }
    public SafeFileHandle Handle { get; }
    public bool IsDirectory { get; }
    public long Size { get; }
    public bool WholeTree { get; }
}

/// <summary>
/// Suppression définitive sur handle ouvert DELETE (R2 c.9). Le handle est
/// fermé une fois la suppression posée.
/// </summary>
public sealed class PermanentDeleter : IDeleter
{
    public DeleteMethod Method => DeleteMethod.Permanent;

    public DeleteMethod Delete(VerifiedEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // MarkForDelete acts on one handle only, so a tree entry would leave its children in
        // place.
        if (entry.WholeTree)
            throw new InvalidOperationException(
                "La suppression définitive ne traite jamais un arbre en un appel.");
        // Suppression sur le handle vérifié : aucun chemin n'est re-résolu.
        HandleFs.MarkForDelete(entry.Handle);
        // If MarkForDelete throws, the handle is not disposed here and stays with the caller; with
        // POSIX semantics, closing it removes the name.
        entry.Handle.Dispose();
        return DeleteMethod.Permanent;
    }
}
