namespace Lanvaria.Core.Scan;

/// <summary>
/// Volume d'une extension : total sur disque et nombre de fichiers, rapportes a l'analyse.
/// </summary>
public sealed record ExtensionStat(string Extension, long SizeOnDisk, long Count);
