/*
 * Decides whether installed memory runs at its advertised speed. Each module's rated speed comes
 * from its part number through a chain of vendor patterns, or else from the SPD maximum. The
 * lowest rated speed is then compared with the slowest configured speed to choose Ok, Inconnu,
 * Conseil or Attention. The board manufacturer string picks the BIOS directions and softens a
 * too-slow result on branded PCs. Every regex has a 200 ms timeout, which callers turn into "no
 * answer" instead of an exception.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanvaria.Core.Checkup;

/// <summary>
/// Vitesse des barrettes de mémoire : XMP/EXPO est-il activé ? La vitesse annoncée vient
/// de la référence de la barrette, à défaut du maximum déclaré par le SPD.
/// </summary>
public static class RamCheck
{
    private const string Id = "ram-xmp";
    private const string Title = "Vitesse de la mémoire (XMP/EXPO)";
    // Tolérance en MHz entre vitesse annoncée et vitesse configurée.
    private const int Tolerance = 100;
    /// <summary>
    /// Any speed read from a part number must lie within these bounds; other digit groups in the
    /// reference fail here, and the next pattern is tried.
    /// </summary>
    private const int MinRated = 2133;
    private const int MaxRated = 9600;

    /// <summary>
    /// La vitesse annoncée par la référence, en MHz ; null si aucune vitesse plausible.
    /// </summary>
    public static int? RatedSpeedFromPartNumber(string? partNumber)
    {
        try
        {
            // The Kingston, Crucial Pro and Ballistix patterns are anchored with ^, so leading
            // whitespace must be trimmed first; null or blank input returns null.
            var s = partNumber?.Trim();
            if (string.IsNullOrEmpty(s)) { return null; }
            // Patterns are tried in a fixed order and the first plausible value wins; the Corsair
            // pattern takes the four digits after the kit code, so "CMK32GX5M2B6000C36" yields
            // 6000.
            var match = Corsair.Match(s);
            if (match.Success && TryPlausible(match.Groups[1].Value, 1, out var speed))
            {
                return speed;
            }
            match = GSkill.Match(s);
            if (match.Success && TryPlausible(match.Groups[1].Value, 1, out speed))
            {
                return speed;
            }
            // Kingston, Crucial Pro et Ballistix écrivent la vitesse en centaines (KF560C -> 5600).
            foreach (var regex in new[] { Kingston, CrucialPro, Ballistix })
            {
                match = regex.Match(s);
                // The multiplier passed here is the Tolerance constant, 100, so changing Tolerance
                // also changes how these two-digit codes are scaled: "KF556C40" gives 56 * 100 =
                // 5600.
                if (match.Success && TryPlausible(match.Groups[1].Value, Tolerance, out speed))
                {
                    return speed;
                }
            }
            // As a last resort, any run of exactly four digits not preceded by a digit or a dot is
            // tried, so "3600" in "DDR4-3600" counts, while "1.350" and longer numbers are
            // skipped.
            foreach (Match digits in FourDigits.Matches(s))
            {
                if (TryPlausible(digits.Value, 1, out speed))
                {
                    return speed;
                }
            }
            return null;
        }
        catch (RegexMatchTimeoutException)
        {
            return null;
        }
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, and a number too large for int fails to parse
    /// instead of overflowing. The scaled value must fall within MinRated..MaxRated and be a
    /// multiple of 100, apart from the three listed exceptions: "3200" passes, "3210" fails the
    /// multiple rule, and "1600" is below the range.
    /// </summary>
    private static bool TryPlausible(string digits, int factor, out int value)
    {
        value = 0;
        if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            return false;
        }
        var rated = number * factor;
        if (rated < MinRated || rated > MaxRated)
        {
            return false;
        }
        if (rated % Tolerance != 0 && rated is not (2133 or 2666 or 2933))
        {
            return false;
        }
        value = rated;
        return true;
    }

    public static CheckResult Evaluate(string? partNumber, int configuredMhz, int? spdMaxMhz, string? boardManufacturer)
        => Evaluate(new[] { new RamModule(partNumber, configuredMhz) }, spdMaxMhz, boardManufacturer);

    /// <summary>
    /// Only modules with a configured speed above zero are kept, with a 1-based index; each module
    /// without a plausible part number uses the same positive spdMaxMhz, and it is dropped when
    /// there is none.
    /// </summary>
    public static CheckResult Evaluate(IReadOnlyList<RamModule>? modules, int? spdMaxMhz, string? boardManufacturer)
    {
        var rated = new List<(int Index, int Rated, int Configured)>();
        if (modules is not null)
        {
            for (var i = 0; i < modules.Count; i++)
            {
                var module = modules[i];
                if (module is null || module.ConfiguredMhz <= 0)
                {
                    continue;
                }
                var speed = RatedSpeedFromPartNumber(module.PartNumber) ?? (spdMaxMhz > 0 ? spdMaxMhz : null);
                if (speed > 0)
                {
                    rated.Add((i + 1, speed.Value, module.ConfiguredMhz));
                }
            }
        }
        // With nothing usable, the status tells apart modules that reported a speed but had no
        // rated speed from having no configured speed at all, including a null or empty list.
        if (rated.Count == 0)
        {
            var anyConfigured = modules is not null && modules.Any(x => x is not null && x.ConfiguredMhz > 0);
            return Inconnu(anyConfigured ? "Vitesse annoncée introuvable" : "Vitesse de la mémoire introuvable");
        }
        // The lowest rating is paired with the slowest configured module, which need not be the
        // same module; the mixed suffix shows which rating was used when ratings differ.
        var lowest = rated.Min(k => k.Rated);
        var mixed = rated.Select(k => k.Rated).Distinct().Count() > 1
            ? $" (barrettes de vitesses annoncées différentes : comparaison avec la plus basse, {lowest} MHz)"
            : "";
        var slowest = rated.OrderBy(k => k.Configured).First();
        // The slowest module may be up to 100 MHz below the rating: 3133 configured against 3200
        // rated passes, because 3133 >= 3100.
        if (slowest.Configured >= lowest - Tolerance)
        {
            return new CheckResult(Id, Title, CheckState.Ok,
                $"Mémoire à {slowest.Configured} MHz, annoncée {lowest} MHz{mixed}",
                "Ta mémoire tourne à la vitesse annoncée.",
                "Rien à faire.");
        }
        // A configured value near half the rating points to MHz and MT/s being mixed, so the
        // result is Inconnu rather than a warning: 1600 read against 3200 rated gives |3200 -
        // 3200| = 0.
        if (Math.Abs(slowest.Configured * 2 - lowest) <= Tolerance)
        {
            return Inconnu($"Vitesses en MHz et en MT/s possiblement mélangées ({slowest.Configured} lu, {lowest} annoncé)");
        }
        var several = rated.Count > 1;
        var status = "XMP/EXPO probablement désactivé (ou vitesse limitée par ta carte mère ou ton processeur) : "
            + $"{slowest.Configured} MHz au lieu de {lowest} MHz"
            + (several ? $" (barrette {slowest.Index})" : "")
            + mixed;
        var why = "Ta mémoire tourne plus lentement que ce pour quoi elle est vendue : tu perds un peu de fluidité (images par seconde) dans les jeux, surtout sur les processeurs récents.";
        var fix = BiosPath(boardManufacturer);
        // Branded machines get Conseil instead of Attention, with a note that their firmware may
        // not offer XMP; the BIOS directions are still included.
        if (IsOem(boardManufacturer))
        {
            return new CheckResult(Id, Title, CheckState.Conseil, status,
                why + " Rappel : certains PC de marque ne permettent pas d'activer XMP, donc c'est peut-être normal ici.", fix);
        }
        return new CheckResult(Id, Title, CheckState.Attention, status, why, fix);
    }

    private static CheckResult Inconnu(string status) => new(Id, Title, CheckState.Inconnu, status,
        "On ne peut pas savoir si ta mémoire tourne à sa vitesse annoncée, donc si tu en profites pleinement.",
        "Ouvre le Gestionnaire des tâches → Performance → Mémoire → Vitesse, et compare avec la vitesse indiquée sur l'étiquette ou la boîte de tes barrettes.");

    private static bool Has(string? s, string needle) => s?.Contains(needle, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// A maker counts as a branded PC when any listed name appears as a substring, or when "HP"
    /// stands as its own word, so "HPE" does not match; blank input or a timeout gives false.
    /// </summary>
    private static bool IsOem(string? m)
    {
        if (string.IsNullOrWhiteSpace(m))
        {
            return false;
        }
        try
        {
            return OemNames.Any(n => Has(m, n)) || HpWord.IsMatch(m);
        }
        catch (RegexMatchTimeoutException)
        {
            return false;
        }
    }

    /// <summary>
    /// Directions are chosen by case-insensitive substring match, checked in the order shown, and
    /// the first match wins; a null or unknown maker gets the generic text.
    /// </summary>
    private static string BiosPath(string? board)
    {
        if (Has(board, "ASUS"))
        {
            return "Redémarre le PC et entre dans le BIOS (touche Suppr ou F2 au démarrage), puis : Ai Tweaker → Ai Overclock Tuner → XMP I (ou EXPO). Enregistre et quitte (F10). Sur une plateforme AMD, le profil s'appelle EXPO ou DOCP. Si l'option n'existe pas dans ton BIOS, ignore ce conseil.";
        }
        if (Has(board, "Micro-Star") || Has(board, "MSI"))
        {
            return "Redémarre le PC et entre dans le BIOS (touche Suppr ou F2 au démarrage), puis : OC → A-XMP/XMP (ou EXPO). Enregistre et quitte (F10). Sur une plateforme AMD, le profil s'appelle EXPO ou DOCP. Si l'option n'existe pas dans ton BIOS, ignore ce conseil.";
        }
        if (Has(board, "Gigabyte"))
        {
            return "Redémarre le PC et entre dans le BIOS (touche Suppr ou F2 au démarrage), puis : Tweaker → Extreme Memory Profile (X.M.P.). Enregistre et quitte (F10). Sur une plateforme AMD, le profil s'appelle EXPO ou DOCP. Si l'option n'existe pas dans ton BIOS, ignore ce conseil.";
        }
        if (Has(board, "ASRock"))
        {
            return "Redémarre le PC et entre dans le BIOS (touche Suppr ou F2 au démarrage), puis : OC Tweaker → Load XMP Setting (ou EXPO). Enregistre et quitte (F10). Sur une plateforme AMD, le profil s'appelle EXPO ou DOCP. Si l'option n'existe pas dans ton BIOS, ignore ce conseil.";
        }
        return "Redémarre le PC et entre dans le BIOS (touche Suppr ou F2 au démarrage), puis : cherche XMP, EXPO ou DOCP dans la section Overclocking/Tweaker et choisis le profil 1. Enregistre et quitte (F10). Sur une plateforme AMD, le profil s'appelle EXPO ou DOCP. Si l'option n'existe pas dans ton BIOS, ignore ce conseil.";
    }

    /// <summary>
    /// Static fields are initialized in textual order, so Opt and Timeout must stay above the Regex
    /// fields; placed below them, the regexes would be built with a zero timeout, which the Regex
    /// constructor rejects.
    /// </summary>
    private static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);
    private static readonly Regex Corsair = new("CM[A-Za-z0-9_][0-9]+GX[0-9]M[0-9][A-Za-z0-9_]([0-9]{4})", Opt, Timeout);
    private static readonly Regex GSkill = new("F[0-9]-([0-9]{4})", Opt, Timeout);
    private static readonly Regex Kingston = new("^KF[0-9]([0-9]{2})C", Opt, Timeout);
    private static readonly Regex CrucialPro = new("^CP[0-9]+G([0-9]{2})C", Opt, Timeout);
    private static readonly Regex Ballistix = new("^BL[0-9]+G([0-9]{2})C", Opt, Timeout);
    private static readonly Regex FourDigits = new("(?<![0-9.])[0-9]{4}(?![0-9])", Opt, Timeout);
    private static readonly Regex HpWord = new("(?<![A-Za-z0-9])HP(?![A-Za-z0-9])", Opt, Timeout);
    private static readonly string[] OemNames =
    {
        "Dell", "Lenovo", "Acer", "Hewlett", "Alienware", "Medion", "Packard Bell", "Fujitsu",
        "Samsung", "Toshiba", "Dynabook", "Razer", "Microsoft", "Huawei", "Gateway", "Framework",
    };
}
