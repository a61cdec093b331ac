using Lanvaria.Core.Common;
using Lanvaria.Core.Storage;

namespace Lanvaria.App.ViewModels;

/// <summary>
/// Les changements entre deux analyses, écrits comme le reste de l'interface.
/// </summary>
public static class DeltaText
{
    /// <summary>Le signe moins du projet, un vrai caractère − et pas un trait d'union.</summary>
    private const string Minus = "−";

    public static string? Format(ScanDelta? delta)
    {
        if (delta is null) return null;

        var since = "depuis le " + Fr.Day(delta.PreviousUtc);
        // For a negative delta, a leading hyphen from ByteFormat is replaced by the typographic
        // minus. Zero gets its own wording.
        return delta.UsedDeltaBytes > 0 ? "+" + ByteFormat.Format(delta.UsedDeltaBytes) + " " + since
             : delta.UsedDeltaBytes < 0 ? Minus + ByteFormat.Format(delta.UsedDeltaBytes).TrimStart('-') + " " + since
             : "Aucun changement " + since;
    }
}
