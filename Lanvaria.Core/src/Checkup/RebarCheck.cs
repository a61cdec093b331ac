/*
 * Judges Resizable BAR from nvidia-smi -q text by comparing each card's BAR1 window total with its
 * framebuffer total. The text is cut into per-card blocks at "GPU <hex>:" lines, and each block
 * yields a verdict plus its product name. The most severe verdict is returned, with a combined
 * status when there are several cards. A small window is reported as disabled only when the
 * product name matches a model that supports the feature.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanvaria.Core.Checkup;

/// <summary>
/// Resizable BAR (Above 4G) : la fenêtre BAR1 de la VRAM est-elle aussi grande que la VRAM ?
/// nvidia-smi -q ne donne pas une ligne "ReBAR : On" : la preuve est l'écart entre les deux
/// totaux. La liste des modèles pris en charge est une heuristique, pas une certitude.
/// </summary>
public static class RebarCheck
{
    private const string Id = "rebar";
    private const string Title = "Resizable BAR";
    // Jusqu'à cette fenêtre, Resizable BAR est considéré comme désactivé.
    private const long OffMaxMib = 512;
    // Plafond d'une fenêtre BAR1 réelle : au-delà, la mesure est rejetée.
    private const long MaxMib = 16777216;

    /// <summary>
    /// nvidia-smi -q peut empiler plusieurs cartes : on évalue chaque bloc "GPU" et on
    /// remonte le verdict le plus grave.
    /// </summary>
    public static CheckResult Evaluate(string? nvidiaSmiQOutput)
    {
        if (string.IsNullOrWhiteSpace(nvidiaSmiQOutput))
        {
            return Inconnu("nvidia-smi introuvable ou carte non NVIDIA");
        }
        try
        {
            // SplitGpus always returns at least one block, so First cannot fail; OrderByDescending
            // is stable, so the first card wins among equally severe verdicts.
            var evaluated = SplitGpus(nvidiaSmiQOutput).Select(EvaluateGpu).ToList();
            var best = evaluated.OrderByDescending(r => Rank(r.Result.State)).First();
            if (evaluated.Count == 1)
            {
                return best.Result;
            }
            // With several cards, the chosen verdict keeps its state, explanation and fix, but its
            // status lists every card's status in output order, labelled by name or "Carte n".
            var joined = string.Join(" ; ", evaluated.Select((r, i) => (r.Name ?? $"Carte {i + 1}") + " : " + r.Result.Status));
            return best.Result with { Status = joined };
        }
        catch (RegexMatchTimeoutException)
        {
            return Inconnu("Sortie de nvidia-smi illisible");
        }
    }

    /// <summary>
    /// Attention outranks Conseil, which outranks Ok; any other state, Inconnu included, ranks
    /// lowest.
    /// </summary>
    private static int Rank(CheckState s) => s switch
    {
        CheckState.Attention => 4,
        CheckState.Conseil => 3,
        CheckState.Ok => 2,
        _ => 1,
    };

    private static CheckResult Inconnu(string status) => new(Id, Title, CheckState.Inconnu, status,
        "On n'a pas pu savoir si Resizable BAR est activé : tu ne sais donc pas si ta carte graphique en profite.",
        "Ouvre le Panneau de configuration NVIDIA → Informations système → Resizable BAR.");

    private static readonly TimeSpan Timeout = TimeSpan.FromMilliseconds(200);
    private static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// The header match is case-sensitive and multiline, so only lines that start with "GPU" and a
    /// 4–8 hex digit identifier begin a block.
    /// </summary>
    private static readonly Regex GpuHeader = new(@"^\s*GPU\s+[0-9A-Fa-f]{4,8}:", RegexOptions.Multiline | RegexOptions.CultureInvariant, Timeout);
    // au plus 18 chiffres : le nombre tient toujours dans un long
    private static readonly Regex TotalLine = new(@"^\s*Total\s*:\s*([0-9]{1,18})\s*(MiB|MB)\s*$", Opt, Timeout);
    private static readonly Regex NameLine = new(@"^\s*Product Name\s*:\s*(.+?)\s*$", Opt, Timeout);
    private static readonly Regex RtxNumber = new(@"\bRTX\s+([0-9]{4,5})\b", Opt, Timeout);
    private static readonly Regex RtxA = new(@"\bRTX\s+A[0-9]{3,4}\b", Opt, Timeout);
    private static readonly Regex RtxAda = new(@"\bRTX\s+[0-9]{4}\s+Ada\b", Opt, Timeout);
    private static readonly Regex RtxPro = new(@"\bRTX\s+PRO\b", Opt, Timeout);

    private sealed record GpuVerdict(CheckResult Result, string? Name);

    /// <summary>
    /// Each block runs from its header up to the next header or the end of the text; text before
    /// the first header is dropped, and text with no header is treated as one card.
    /// </summary>
    private static List<string> SplitGpus(string text)
    {
        var headers = GpuHeader.Matches(text);
        if (headers.Count == 0)
        {
            return new List<string> { text };
        }
        var blocks = new List<string>();
        for (var i = 0; i < headers.Count; i++)
        {
            var end = i + 1 < headers.Count ? headers[i + 1].Index : text.Length;
            blocks.Add(text.Substring(headers[i].Index, end - headers[i].Index));
        }
        return blocks;
    }

    /// <summary>
    /// Quadro is rejected first, and RTX PRO, RTX A and RTX Ada names are accepted; otherwise the
    /// number after "RTX" must be at least 3000, so "RTX 4070" passes, while "RTX 2080" and names
    /// without RTX fail.
    /// </summary>
    private static bool SupportsRebar(string name)
    {
        if (name.Contains("Quadro", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (RtxPro.IsMatch(name) || RtxA.IsMatch(name) || RtxAda.IsMatch(name))
        {
            return true;
        }
        var generation = RtxNumber.Match(name);
        return generation.Success && int.TryParse(generation.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var model) && model >= 3000;
    }

    private static GpuVerdict EvaluateGpu(string block)
    {
        // Lines are split on LF with a trailing CR removed, so CRLF and LF output read the same;
        // the first "Product Name" line gives the name.
        var lines = block.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
        string? name = null;
        foreach (var line in lines)
        {
            var m = NameLine.Match(line);
            if (m.Success)
            {
                name = m.Groups[1].Value;
                break;
            }
        }
        var fb = SectionTotal(lines, "FB Memory Usage");
        var bar1 = SectionTotal(lines, "BAR1 Memory Usage");
        if (fb is null || bar1 is null || fb <= 0)
        {
            return new GpuVerdict(Inconnu("Taille de la VRAM ou de la fenêtre BAR1 introuvable dans la sortie de nvidia-smi"), name);
        }
        // The window must cover at least 90% of VRAM, using integers: for 12288 MiB, bar1 * 10 >=
        // 110592 needs 11060 MiB or more. SectionTotal caps both values at MaxMib, which keeps the
        // products within long.
        if (bar1 * 10 >= fb * 9)
        {
            return new GpuVerdict(new CheckResult(Id, Title, CheckState.Ok,
                $"Resizable BAR activé (fenêtre de {bar1} MiB pour {fb} MiB de VRAM)",
                "Le processeur accède à toute la mémoire de ta carte graphique d'un coup, ce qui aide certains jeux.",
                "Rien à faire."), name);
        }
        // A window of 512 MiB or less counts as off, but it becomes Conseil only for a supporting
        // model; a missing name gives Inconnu and an older model gives Ok.
        if (bar1 <= OffMaxMib)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new GpuVerdict(Inconnu("Modèle de carte introuvable : impossible de dire si Resizable BAR est pris en charge"), name);
            }
            if (!SupportsRebar(name))
            {
                return new GpuVerdict(new CheckResult(Id, Title, CheckState.Ok,
                    $"Resizable BAR non pris en charge par cette carte (fenêtre de {bar1} MiB)",
                    "Cette génération de carte graphique n'a pas cette fonction : ce n'est pas un réglage manquant.",
                    "Rien à faire."), name);
            }
            return new GpuVerdict(new CheckResult(Id, Title, CheckState.Conseil,
                $"Resizable BAR désactivé (fenêtre de {bar1} MiB pour {fb} MiB de VRAM)",
                "Le processeur n'accède à la mémoire de la carte graphique que par petits morceaux : dans certains jeux, tu perds quelques pour cent de fluidité. Rien de grave.",
                "Redémarre le PC et entre dans le BIOS (touche Suppr ou F2), puis : active « Above 4G Decoding » et « Re-Size BAR Support » (souvent sous Avancé → Configuration PCI), et désactive le CSM (Compatibility Support Module). Enregistre et quitte (F10).\n" +
                "À vérifier aussi : que Windows démarre en UEFI (msinfo32 → Mode BIOS : UEFI) sur un disque GPT ; et, pour une RTX 30, qu'une mise à jour du firmware de la carte (VBIOS) n'est pas proposée par son fabricant. Lanvaria ne modifie ni le BIOS ni le firmware à ta place."), name);
        }
        // Windows between 512 MiB and 90% of VRAM, such as 8192 for 12288, fit neither case.
        return new GpuVerdict(Inconnu($"Fenêtre BAR1 de {bar1} MiB pour {fb} MiB de VRAM : état de Resizable BAR indéterminé"), name);
    }

    /// <summary>
    /// Uses only the first line whose trimmed text equals the header, then scans lower lines while
    /// they are non-blank and more indented. It returns the first Total value, reading MB as MiB
    /// without conversion. A missing header, no Total line or a value above MaxMib gives null.
    /// </summary>
    private static long? SectionTotal(string[] lines, string header)
    {
        for (var i = 0; i < lines.Length; i++)
        {
            if (lines[i].Trim().Equals(header, StringComparison.OrdinalIgnoreCase))
            {
                var headerIndent = Indent(lines[i]);
                for (var j = i + 1; j < lines.Length; j++)
                {
                    var line = lines[j];
                    if (string.IsNullOrWhiteSpace(line) || Indent(line) <= headerIndent)
                    {
                        break;
                    }
                    var m = TotalLine.Match(line);
                    if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var mib))
                    {
                        return mib < 0 || mib > MaxMib ? null : mib;
                    }
                }
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Counts leading whitespace characters, so a tab weighs the same as one space.
    /// </summary>
    private static int Indent(string l) => l.Length - l.TrimStart().Length;
}
