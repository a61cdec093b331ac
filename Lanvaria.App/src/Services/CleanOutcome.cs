namespace Lanvaria.App.Services;

using Lanvaria.App.ViewModels;
using Lanvaria.Core.Cleaning;
using Lanvaria.Core.Common;

/// <summary>
/// Translates what a cleaning returned into what the user is told. Guarantees the screen reports
/// exactly what the engine reported, and no more: bytes stated as removed are the bytes the engine
/// confirmed removing; a refusal is named with its real reason; and a part that did not run or did
/// not report is said to be unknown rather than reported as nothing gained.
/// </summary>
public sealed class CleanOutcome
{
    /// <summary>
    /// Floor of the measured-gain threshold used to decide whether the bin freed anything.
    /// </summary>
    private const long OneMo = 1048576L;

    public string Headline { get; private set; } = "";
    public string EstimateLine { get; private set; } = "";

    /// <summary>Notes for the panel: what did not run, refused, failed.</summary>
    public IReadOnlyList<string> Lines { get; private set; } = Array.Empty<string>();

    /// <summary>Items the recycle bin refused because they are larger than its maximum size.</summary>
    public IReadOnlyList<CleanEntryResult> TooLarge { get; private set; } = Array.Empty<CleanEntryResult>();

    public IReadOnlyList<CleanDetailRow> Details { get; private set; } = Array.Empty<CleanDetailRow>();

    public CleanOutcome(CleanPreview preview, IReadOnlyList<CleanPart> parts, bool cancelled)
    {
        Preview = preview;
        Parts = parts;
        Cancelled = cancelled;
        Build();
    }

    public CleanPreview Preview { get; }
    public IReadOnlyList<CleanPart> Parts { get; }

    /// <summary>Did the user cancel the operation?</summary>
    public bool Cancelled { get; }

    /// <summary>Sent to the recycle bin: still occupying the disk, not freed.</summary>
    public long SentToBinBytes { get; private set; }

    /// <summary>Freed for good, by permanent deletion.</summary>
    public long FreedBytes { get; private set; }

    /// <summary>In use by another program: still occupying the disk, not freed.</summary>
    public long LockedBytes { get; private set; }

    /// <summary>Refused by the system.</summary>
    public long DeniedBytes { get; private set; }

    /// <summary>What the scan estimated for the accepted selection.</summary>
    public long EstimatedBytes => Preview.Selection.TotalEstimatedBytes;

    /// <summary>True when at least one deletion phase measured the free space around it.</summary>
    public bool GainMeasured { get; private set; }

    /// <summary>The measured rise in free space, in bytes. May be slightly negative under churn.</summary>
    public long MeasuredGainBytes { get; private set; }

    public OutcomeSeverity Severity { get; private set; }

    /// <summary>
    /// True when nothing was freed for good, items went to the recycle bin, and the measured gain
    /// does not show the bin having freed any space: emptying the bin is what remains to be done.
    /// </summary>
    public bool OffersEmptyBin { get; private set; }

    /// <summary>
    /// How many items were too large for the recycle bin, their total size, and that nothing was
    /// deleted for them. Null when none were oversized.
    /// </summary>
    public string? TooLargeText { get; private set; }

    /// <summary>A byte count with its sign, for a delta: +1,2 Mo, −14 Mo.</summary>
    public static string Signed(long bytes)
    {
        // Uses the "−" minus sign, not a hyphen. For example, -14 Mo formats as "−14 Mo".
        return bytes >= 0 ? ByteFormat.Format(bytes) : "−" + ByteFormat.Format(-bytes);
    }

    // Shown when elevation was refused, and when the administrator part was cancelled.
    public const string DeclinedText = "Élévation refusée : les éléments en mode administrateur n'ont pas été nettoyés.";

    public const string AdminCancelledText = "Annulé pendant le mode administrateur : son résultat n'est pas connu. Consulte l'historique pour voir ce qui a été supprimé.";

    /// <summary>
    /// Runs once, from the constructor. Every privately set property gets its value here, and the
    /// byte totals start at zero.
    /// </summary>
    private void Build()
    {
        var lines = new List<string>();
        var details = new List<CleanDetailRow>();
        var tooLarge = new List<CleanEntryResult>();
        long tooLargeBytes = 0;
        var anyFailed = false;
        var entryCount = 0;

        foreach (var part in Parts)
        {
            switch (part.State)
            {
                case PartState.NotRun:
                    lines.Add("Non lancé : " + part.Label.ToLowerInvariant()
                        + " (" + ByteFormat.Format(part.EstimatedBytes) + " estimés), rien n'a été touché.");
                    break;
                case PartState.Declined:
                    lines.Add(DeclinedText);
                    anyFailed = true;
                    break;
                case PartState.Unknown:
                    lines.Add("Résultat inconnu : le nettoyage en mode administrateur n'a pas renvoyé de rapport. "
                        + "Consulte l'historique pour voir ce qui a été supprimé.");
                    anyFailed = true;
                    break;
                case PartState.CancelledUnknown:
                    lines.Add(AdminCancelledText);
                    anyFailed = true;
                    break;
                case PartState.Failed:
                    lines.Add(part.Label + " : " + (part.Error ?? "échec."));
                    anyFailed = true;
                    break;
                default:
                    var report = part.Report;
                    if (report is null) break;

                    if (report.FreeSpaceMeasured)
                    {
                        GainMeasured = true;
                        // Plain addition: a phase whose measured gain is negative lowers the
                        // total.
                        MeasuredGainBytes += report.RealGainBytes;
                    }

                    // Saturating sums, so that many large entries cannot wrap the totals into
                    // negatives.
                    LockedBytes = Saturating.Add(LockedBytes, report.LockedBytes);
                    DeniedBytes = Saturating.Add(DeniedBytes, report.DeniedBytes);

                    if (report.JournalError is { } journalError)
                    {
                        lines.Add(journalError + " Le nettoyage a eu lieu ; l'historique est incomplet.");
                    }

                    foreach (var note in report.Notes) lines.Add(note);

                    if (report.Cancelled)
                        lines.Add(part.Label + " : annulé en cours ; seuls les éléments déjà traités l'ont été.");

                    foreach (var process in report.RunningProcessesAtStart)
                    {
                        var name = ProcessNames.DisplayName(process);
                        lines.Add(name + " était ouvert : ses fichiers verrouillés sont restés en place. "
                            + "Ferme " + name + " puis relance le nettoyage.");
                    }

                    foreach (var entry in report.Entries)
                    {
                        // Counts every entry from every part, failed ones included. This number
                        // feeds the cancellation line.
                        entryCount++;
                        if (entry.Success)
                        {
                            if (entry.Method == DeleteMethod.RecycleBin) SentToBinBytes = Saturating.Add(SentToBinBytes, entry.Size);
                            else FreedBytes = Saturating.Add(FreedBytes, entry.Size);
                        }
                        else
                        {
                            // Any unsuccessful entry counts as a failure for the severity, whether
                            // it was locked, oversized or refused.
                            anyFailed = true;
                            // Oversized items are gathered apart: when they are the only thing
                            // stopping the bin from freeing anything, that says why, in one place.
                            if (entry.Failure == CleanFailure.TooLargeForRecycleBin)
                            {
                                tooLarge.Add(entry);
                                tooLargeBytes = Saturating.Add(tooLargeBytes, entry.Size);
                            }
                        }

                        // The status is checked in this order: success, then locked, then too
                        // large for the bin, then a generic failure.
                        details.Add(new CleanDetailRow(
                            part.Label,
                            entry.Path,
                            entry.Size,
                            ByteFormat.Format(entry.Size),
                            entry.Success
                                ? "Réussi"
                                : entry.Locked ? "Verrouillé"
                                : entry.Failure == CleanFailure.TooLargeForRecycleBin ? "Trop volumineux pour la corbeille"
                                : "Échec",
                            entry.Error,
                            entry.Success));
                    }

                    break;
            }
        }

        if (Cancelled)
        {
            // Inserted first, so the cancellation heads the notes. French agreement: "s" is added
            // only above one, so 0 and 1 both read "élément traité".
            lines.Insert(0, "Nettoyage annulé : " + FrCount.Of(entryCount) + " élément" + (entryCount > 1 ? "s" : "")
                + " traité" + (entryCount > 1 ? "s" : "") + " avant l'annulation ; le reste n'a pas été touché.");
        }

        // Failures first: they are what the user needs to see.
        Details = details.OrderBy(d => d.Success).ToList();
        TooLarge = tooLarge;
        if (tooLarge.Count > 0)
        {
            TooLargeText = FrCount.Of(tooLarge.Count) + " élément" + (tooLarge.Count > 1 ? "s" : "")
                + " trop volumineux pour la corbeille (" + ByteFormat.Format(tooLargeBytes) + ") : "
                + "rien n'a été supprimé pour eux.";
        }

        // Nothing left the disk for good, yet something went to the bin.
        var bytesFreedByMoving = FreedBytes == 0 && SentToBinBytes > 0;
        // A measured gain below 1 Mo, or below 5 % of what the bin received, does not show the bin
        // freeing anything.
        var provablyNothingFromTheBin = !GainMeasured
            || MeasuredGainBytes < Math.Max(OneMo, SentToBinBytes / 20);
        // Worked example: 100 Mo sent to the bin gives a threshold of max(1 Mo, 5 Mo) = 5 Mo, so a
        // measured gain of 3 Mo still offers to empty the bin. With 10 Mo sent, the 1 Mo floor
        // applies instead.
        OffersEmptyBin = bytesFreedByMoving && provablyNothingFromTheBin;

        // Locked and refused bytes are named in every branch below, the empty-bin one included.
        var locks = new List<string>();
        if (LockedBytes > 0) locks.Add(ByteFormat.Format(LockedBytes) + " verrouillés (en cours d'utilisation)");
        if (DeniedBytes > 0) locks.Add(ByteFormat.Format(DeniedBytes) + " refusés (droits insuffisants)");

        if (OffersEmptyBin)
        {
            Headline = ByteFormat.Format(SentToBinBytes) + " envoyés à la corbeille. L'espace sera libéré quand tu la videras.";
            // Here the headline speaks only of the bin, so locked and refused bytes become the
            // first note instead.
            if (locks.Count > 0) lines.Insert(0, string.Join(" · ", locks));
        }
        else
        {
            var spaceParts = new List<string>();
            if (FreedBytes > 0) spaceParts.Add(ByteFormat.Format(FreedBytes) + " libérés");
            if (SentToBinBytes > 0) spaceParts.Add(ByteFormat.Format(SentToBinBytes) + " envoyés à la corbeille");
            // "Aucun fichier supprimé" when at least one part finished, "Rien n'a été nettoyé"
            // when none did.
            if (spaceParts.Count == 0) spaceParts.Add(Parts.Any(p => p.State == PartState.Done) ? "Aucun fichier supprimé" : "Rien n'a été nettoyé");

            Headline = string.Join(" · ", spaceParts.Concat(locks));
        }

        EstimateLine = "Estimé : " + ByteFormat.Format(EstimatedBytes) + " · " + (GainMeasured
            ? "gain réel mesuré sur le disque : " + Signed(MeasuredGainBytes)
                + (MeasuredGainBytes <= 0 && FreedBytes > 0 ? " (une autre activité a pu écrire sur le disque pendant le nettoyage)" : "")
                + (MeasuredGainBytes < 0 && OffersEmptyBin ? " (normal : les fichiers sont encore dans la corbeille)" : "")
            : "gain réel non mesuré (espace libre illisible)");
        // Identical notes, such as the same process named by two parts, are shown once, in
        // first-seen order.
        Lines = lines.Distinct().ToList();

        var nothingGained = FreedBytes == 0 && SentToBinBytes == 0;
        // Error only when nothing was freed or binned and something failed. Any note at all, a
        // "Non lancé" line included, turns a success into a warning.
        Severity = nothingGained && anyFailed
            ? OutcomeSeverity.Error
            : (anyFailed || Cancelled || lines.Count > 0 || LockedBytes > 0 || DeniedBytes > 0
                ? OutcomeSeverity.Warning
                : OutcomeSeverity.Success);
    }
}

internal static class FrCount
{
    /// <summary>
    /// Fixed French culture, whatever the machine's culture, so counts group digits the French way,
    /// as in "1 234".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    public static string Of(long n) => n.ToString("N0", Culture);
}
