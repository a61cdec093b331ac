namespace Lanvaria.Core.Files;

/// <summary>Snapshot of a duplicate candidate used for the final revalidation (same path + size + mtime).</summary>
public sealed record DuplicateRecord(string Path, long Size, long LastWrite);
