namespace Lanvaria.Core.Cleaning;

/// <summary>
/// The shell refused the recycle-bin move after the capacity pre-check: the bin is too small
/// or unavailable.
/// </summary>
public sealed class RecycleBinRefusedException : IOException
{
    /// <summary>
    /// Being an IOException, a refused move is also caught by handlers of ordinary I/O errors.
    /// </summary>
    public RecycleBinRefusedException(Exception inner)
        : base("Refusé par Windows (corbeille indisponible ou trop petite).", inner) { }
}
