/*
 * Decides whether an Intel CPU needs a BIOS microcode update. Parse turns raw revision bytes into
 * a number. Evaluate checks the model name first, then ranks the revision against the floor and
 * the fix to pick an Ok, Inconnu or Attention result.
 */
using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace Lanvaria.Core.Checkup;

// Intel Core 13th/14th gen instability: match the model name against the affected families and, when the
// revision is known, advise when it predates the 0x12B fix.
public static class MicrocodeCheck
{
    private const string Id = "microcode-intel";
    private const string Title = "Microcode du processeur Intel";
    private const uint Fixed = 0x12B;
    private const uint RaptorFloor = 0x100; // older Intel microcode uses a different revision numbering

    /// <summary>
    /// Matches i5, i7 or i9 followed by a five-digit number starting 13 or 14, and captures any
    /// letter suffix. The lookahead rejects longer numbers. So "i9-13900K" captures "K", while
    /// "i7-1370P" has too few digits and fails.
    /// </summary>
    private static readonly Regex Model = new("i[579]-1[34][0-9]{3}(?![0-9])([A-Z]*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));

    /// <summary>
    /// Four bytes are read as little-endian. With eight bytes only the upper four count, so 00 00
    /// 00 00 2B 01 00 00 gives 0x12B. Null or any other length yields null.
    /// </summary>
    public static uint? Parse(byte[]? updateRevision) => updateRevision switch
    {
        { Length: 4 } b => BinaryPrimitives.ReadUInt32LittleEndian(b),
        { Length: 8 } b => BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4, 4)),
        _ => null,
    };

    public static CheckResult Evaluate(string cpuName, uint? revision)
    {
        // The model test comes first, so a CPU outside the family reports Ok even when its
        // revision could not be read.
        if (!Concerned(cpuName))
        {
            return new CheckResult(Id, Title, CheckState.Ok, "Processeur non concerné",
                "Ce processeur n'est pas dans la famille touchée par le correctif de microcode d'Intel.",
                "Rien à faire.");
        }

        if (revision is null)
        {
            return new CheckResult(Id, Title, CheckState.Inconnu, "Révision du microcode introuvable",
                "On n'a pas pu lire la révision de microcode de ton processeur : impossible de savoir s'il a reçu le correctif d'Intel.",
                "Ouvre msinfo32 et relève « Version/Date du BIOS » ainsi que le modèle de ta carte mère, puis regarde sur la page de support du fabricant si un BIOS plus récent mentionne le microcode 0x12B (ou supérieur).");
        }

        // The floor test must come before the fix test. 0x24 is below 0x100 and returns Ok here,
        // 0x129 falls through to Attention, and 0x12B or higher is up to date.
        if (revision < RaptorFloor)
        {
            return new CheckResult(Id, Title, CheckState.Ok, $"Microcode 0x{revision:X} : puce d'une autre révision, non concernée par ce correctif",
                "La numérotation de ce microcode est différente de celle des puces touchées : rien à craindre ici.",
                "Rien à faire.");
        }

        if (revision >= Fixed)
        {
            return new CheckResult(Id, Title, CheckState.Ok, $"Microcode 0x{revision:X}, à jour",
                "Ton processeur a reçu le correctif d'Intel contre l'instabilité.",
                "Rien à faire.");
        }

        return new CheckResult(Id, Title, CheckState.Attention, $"Microcode 0x{revision:X}, antérieur à 0x{Fixed:X}",
            "Les Intel Core de 13e et 14e génération peuvent, avec un ancien microcode, devenir instables (plantages, écrans bleus) et s'user prématurément. La mise à jour 0x12B publiée par Intel corrige la cause.",
            "1. Repère le modèle exact de ta carte mère (msinfo32 → Fabricant et Modèle de la carte de base).\n" +
            "2. Ouvre la page de support de ton modèle sur le site du fabricant de la carte mère.\n" +
            "3. Télécharge un BIOS dont la description mentionne « microcode 0x12B » ou plus récent.\n" +
            "4. Suis la procédure du fabricant pour mettre à jour le BIOS de la carte mère. Attention : ne coupe jamais l'alimentation du PC pendant la mise à jour.");
    }

    private static bool Concerned(string cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName)) return false;
        try
        {
            Match m = Model.Match(cpuName);
            // The suffix is upper-cased first, so "i5-14600kf" counts while suffixes such as H or
            // HX do not. A regex timeout counts as not concerned.
            return m.Success && m.Groups[1].Value.ToUpperInvariant() is "" or "F" or "K" or "KF" or "KS";
        }
        catch (RegexMatchTimeoutException) { return false; }
    }
}
