/*
 * Builds a selectable installer row from a scanned file entry, reusing the shared row's path, size
 * and protection, and adds a French age text computed once from the last write time against a
 * supplied current time.
 */
using Lanvaria.Core.Common;
using Lanvaria.Core.Scan;

namespace Lanvaria.App.ViewModels;

/// <summary>Une ligne de l'onglet « Installeurs déjà utilisés ».</summary>
public sealed class InstallerRowViewModel : FileRowViewModel
{
    public InstallerRowViewModel(DuplicatesViewModel owner, FileEntry entry, DateTime nowUtc, string? protection) : base(owner, entry.FullPath, entry.LogicalSize, protection)
    {
        LastWriteUtc = entry.LastWriteUtc;
        AgeText = Age(nowUtc, entry.LastWriteUtc);
    }

    public DateTime LastWriteUtc { get; }
    public string AgeText { get; }

    public string AccessibleName => Name + ", " + SizeText + ", " + AgeText
        + (IsProtected ? ", " + ProtectedBadge : "");

    internal static string Age(DateTime now, DateTime then)
    {
        if (then == default) return "";
        // A last write time later than now counts as zero days, and partial days are dropped.
        var days = (int)Math.Max(0, (now - then).TotalDays);
        if (days >= 365)
        {
            var years = days / 365;
            return years == 1 ? "il y a plus d'un an" : $"il y a plus de {years} ans";
        }
        // From 60 days, months are whole 30-day blocks: 90 days gives 3 mois, and 364 gives 12.
        if (days >= 60) return $"il y a {days / 30} mois";
        return $"il y a {days} jours";
    }
}
