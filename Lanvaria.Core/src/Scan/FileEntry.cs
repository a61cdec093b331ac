namespace Lanvaria.Core.Scan;

/// <summary>
/// Fichier individuel collecte lors de l'analyse : son chemin, sa taille logique, sa taille reelle sur disque et le
/// moment de sa derniere modification.
/// </summary>
public readonly record struct FileEntry(
    string FullPath, long LogicalSize, long SizeOnDisk, DateTime LastWriteUtc);
