/*
 * Reads Windows settings and hardware state through the injected registry reader and WMI query,
 * and turns each reading into a CheckResult with a state, a short status, an impact and a fix. The
 * checks are independent: they share only the two readers and the clock, and none of them writes
 * anything. Raw values pass through ToInt, Text and CimDate, which turn missing, blank or
 * unreadable values into null, so a gap picks a fallback branch instead of throwing. Exceptions
 * from the readers themselves still propagate; ReasonOf and UnknownResult give their readable
 * form. Ages of drivers and BIOS are measured against the injected clock, so tests can fix the
 * current time.
 */
using System.Collections;
using System.Globalization;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Checkup;

/// <summary>
/// Réglages Windows et matériel lus en lecture seule : HAGS, Mode Jeu, captures Xbox, plan
/// d'alimentation, VBS, pilote graphique, BIOS et périphériques en erreur. Une lecture qui
/// échoue lève : <see cref="CheckupService"/> en fait un résultat inconnu.
/// </summary>
public sealed class SystemChecks
{
    private const string Cimv2 = @"root\cimv2";
    /// <summary>
    /// WMI namespace queried only by PowerPlan, for Win32_PowerPlan.
    /// </summary>
    private const string PowerScope = @"root\cimv2\power";
    /// <summary>
    /// WMI namespace queried only by Vbs, for Win32_DeviceGuard.
    /// </summary>
    private const string DeviceGuardScope = @"root\Microsoft\Windows\DeviceGuard";
    /// <summary>
    /// Matched case-insensitively as a substring of the active plan's InstanceID; a match gives the
    /// Attention verdict in PowerPlan.
    /// </summary>
    private const string PowerSaverGuid = "a1841308-3334-4938-b9c6-58c1a4fe6a1a";
    // Au-delà, les pilotes et le BIOS sont signalés comme anciens.
    private const int DriverMaxDays = 365;
    /// <summary>
    /// Compared with a strict greater-than, like DriverMaxDays: a BIOS exactly 730 days old still
    /// passes, and one 731 days old gets the advice.
    /// </summary>
    private const int BiosMaxDays = 730;
    // Au-delà, les périphériques restants sont regroupés en une ligne.
    private const int MaxDeviceRows = 10;

    private readonly IRegistryReader _reg;
    private readonly IWmiQuery _wmi;
    /// <summary>
    /// Read once per dated check, at the moment of comparison, so a test clock decides every age
    /// verdict.
    /// </summary>
    private readonly Func<DateTime> _utcNow;

    /// <summary>
    /// No argument is checked for null: a missing reader fails only when a check first uses it.
    /// </summary>
    public SystemChecks(IRegistryReader reg, IWmiQuery wmi, Func<DateTime> utcNow)
    {
        _reg = reg;
        _wmi = wmi;
        _utcNow = utcNow;
    }

    /// <summary>Résultat inconnu : le contrôle n'a pas pu conclure, pour la raison donnée.</summary>
    public static CheckResult UnknownResult(string id, string title, string reason) => new(id, title, CheckState.Inconnu,
        $"Impossible à vérifier : {reason}",
        "Lanvaria n'a pas pu lire ce réglage : rien n'indique un problème.",
        "Relance le check-up. Si le problème persiste, vérifie ce réglage directement dans Windows.");

    /// <summary>Raison lisible d'un échec, sans le message brut de l'exception.</summary>
    public static string ReasonOf(Exception ex) => ex switch
    {
        TimeoutException => "ce contrôle a pris trop de temps",
        UnauthorizedAccessException or System.Security.SecurityException => "accès refusé par Windows",
        PlatformNotSupportedException or DllNotFoundException => "non disponible sur ce système",
        System.Management.ManagementException or System.Runtime.InteropServices.COMException => "WMI n'a pas répondu",
        _ => $"erreur inattendue ({ex.GetType().Name})",
    };

    /// <summary>Entier lu d'une valeur WMI ou registre (nombre ou texte), null si illisible.</summary>
    public static int? ToInt(object? value)
    {
        // Needed because Convert.ToInt32 turns null into 0, and a missing value would then read as
        // an explicit 0 (for instance "Mode Jeu désactivé").
        if (value is null || value is string s && string.IsNullOrWhiteSpace(s)) return null;
        // Invariant culture: the text "2" gives 2, "abc" gives FormatException, and a value beyond
        // the int range gives OverflowException; each caught failure yields null.
        try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>
    /// Registry value HwSchMode decides alone: 2 is on, 1 is off, and anything else, absent or
    /// unreadable included, falls to the unknown branch.
    /// </summary>
    public CheckResult Hags()
    {
        const string id = "hags", title = "Planification GPU accélérée (HAGS)";
        var mode = ToInt(_reg.GetValue(Hive.LocalMachine64, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode"));
        // Values such as 0, 3 or null all land in the discard arm, which reports the setting as
        // unsupported rather than off.
        return mode switch
        {
            2 => new(id, title, CheckState.Ok, "Activée",
                "La carte graphique gère elle-même sa file de travail : c'est ce que demandent les fonctions récentes comme la génération d'images (DLSS 3).",
                "Rien à faire."),
            1 => new(id, title, CheckState.Conseil, "Désactivée",
                "Sans ce réglage, certaines fonctions récentes (génération d'images DLSS 3) ne sont pas disponibles, et la latence peut être un peu plus haute.",
                "Paramètres → Système → Écran → Graphiques → Modifier les paramètres graphiques par défaut → active « Planification GPU accélérée par le matériel », puis redémarre le PC."),
            _ => new(id, title, CheckState.Inconnu, "Réglage absent : carte ou pilote probablement sans prise en charge",
                "Windows ne propose ce réglage que si la carte graphique et son pilote le gèrent.",
                "Mets à jour le pilote de la carte graphique, puis regarde dans Paramètres → Système → Écran → Graphiques si l'option apparaît."),
        };
    }

    public CheckResult GameMode()
    {
        const string id = "game-mode", title = "Mode Jeu de Windows";
        // Absent means the Windows default, which is on.
        var enabled = ToInt(_reg.GetValue(Hive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled"));
        // Only an explicit 0 counts as disabled; a missing value, an unreadable one or any other
        // number reports the mode as on.
        if (enabled == 0)
        {
            return new(id, title, CheckState.Conseil, "Désactivé",
                "Le Mode Jeu donne la priorité au jeu lancé et met en pause les installations de Windows Update pendant que tu joues.",
                "Paramètres → Jeux → Mode Jeu → active le Mode Jeu.");
        }
        return new(id, title, CheckState.Ok, "Activé",
            "Windows donne la priorité au jeu en cours et évite les installations en pleine partie.",
            "Rien à faire.");
    }

    public CheckResult XboxCapture()
    {
        const string id = "xbox-capture", title = "Capture en arrière-plan (Xbox Game Bar)";
        const string dvr = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";
        var captures = ToInt(_reg.GetValue(Hive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled"));
        var appCapture = ToInt(_reg.GetValue(Hive.CurrentUser, dvr, "AppCaptureEnabled"));
        // Either switch at an explicit 0 means nothing is captured; a missing value in either does
        // not count as off.
        if (captures == 0 || appCapture == 0)
        {
            return new(id, title, CheckState.Ok, "Captures désactivées",
                "La Xbox Game Bar n'enregistre rien pendant tes parties.",
                "Rien à faire.");
        }
        // Background recording is off unless HistoricalCaptureEnabled is 1.
        if (ToInt(_reg.GetValue(Hive.CurrentUser, dvr, "HistoricalCaptureEnabled")) == 1)
        {
            return new(id, title, CheckState.Conseil, "Enregistrement en arrière-plan activé",
                "La Xbox Game Bar filme en permanence les dernières minutes de jeu : cela consomme un peu de puissance de la carte graphique et d'écriture disque, et peut coûter quelques images par seconde.",
                "Paramètres → Jeux → Captures → désactive « Enregistrer ce qui s'est passé ». Tu pourras toujours lancer un enregistrement à la main.");
        }
        return new(id, title, CheckState.Ok, "Enregistrement en arrière-plan désactivé",
            "Rien n'est enregistré en continu pendant tes parties.",
            "Rien à faire.");
    }

    public CheckResult PowerPlan()
    {
        const string id = "power-plan", title = "Plan d'alimentation";
        // Only the first active plan returned is used; an empty result gives null and the unknown
        // verdict below.
        var row = _wmi.Query(PowerScope, "SELECT ElementName, InstanceID FROM Win32_PowerPlan WHERE IsActive = TRUE").FirstOrDefault();
        if (row is null)
        {
            return new(id, title, CheckState.Inconnu, "Plan d'alimentation actif introuvable",
                "On n'a pas pu savoir si ton PC bride son processeur pour économiser l'énergie.",
                "Paramètres → Système → Alimentation : regarde le mode d'alimentation choisi.");
        }
        // Text maps a missing or blank name to null, so the status still reads « sans nom »
        // instead of empty quotes.
        var name = Text(row, "ElementName") ?? "sans nom";
        // InstanceID looks like "Microsoft:PowerPlan\{a1841308-...}".
        if ((Text(row, "InstanceID") ?? "").Contains(PowerSaverGuid, StringComparison.OrdinalIgnoreCase))
        {
            return new(id, title, CheckState.Attention, $"Plan « {name} » actif",
                "Le mode économie d'énergie bride le processeur et la carte graphique : tes jeux tournent nettement moins vite.",
                "Paramètres → Système → Alimentation → Mode d'alimentation → choisis « Performances équilibrées » ou « Meilleures performances » (sur un portable, branche-le sur secteur pour jouer).");
        }
        return new(id, title, CheckState.Ok, $"Plan « {name} » actif",
            "Ton plan d'alimentation ne bride pas ton PC en jeu.",
            "Rien à faire.");
    }

    public CheckResult Vbs()
    {
        const string id = "vbs-memory-integrity", title = "Intégrité de la mémoire (VBS)";
        var row = _wmi.Query(DeviceGuardScope,
            "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard").FirstOrDefault();
        if (row is null)
        {
            return new(id, title, CheckState.Inconnu, "État de la sécurité basée sur la virtualisation introuvable",
                "On n'a pas pu savoir si l'intégrité de la mémoire est active.",
                "Sécurité Windows → Sécurité de l'appareil → Isolation du noyau : l'état y est affiché.");
        }
        // SecurityServicesRunning lists running services; 2 is hypervisor-enforced code integrity.
        var hvci = row.GetValueOrDefault("SecurityServicesRunning") is IEnumerable services and not string
            && services.Cast<object?>().Any(s => ToInt(s) == 2);
        // True only when SecurityServicesRunning is a non-string collection with an element
        // reading as 2; a lone scalar 2 does not count.
        if (hvci)
        {
            return new(id, title, CheckState.Attention, "Intégrité de la mémoire activée",
                "Elle protège Windows contre les pilotes malveillants, mais peut coûter quelques pour cent de performances dans certains jeux. C'est un choix entre sécurité et performances.",
                "Si tu privilégies les performances : Sécurité Windows → Sécurité de l'appareil → Isolation du noyau → désactive « Intégrité de la mémoire », puis redémarre. Laisse-la activée si la sécurité passe avant tout.");
        }
        // The VBS status only changes the wording of the status text; the state stays Ok whenever
        // memory integrity is not running.
        var vbs = ToInt(row.GetValueOrDefault("VirtualizationBasedSecurityStatus"));
        return new(id, title, CheckState.Ok,
            vbs == 2 ? "Sécurité basée sur la virtualisation active, intégrité de la mémoire désactivée" : "Intégrité de la mémoire désactivée",
            "Cette protection ne ralentit pas tes jeux sur ce PC.",
            "Rien à faire.");
    }

    public CheckResult GpuDriver()
    {
        const string id = "gpu-driver", title = "Pilote de la carte graphique";
        // Every adapter is read, because a machine may have both an integrated and a dedicated
        // card.
        var rows = _wmi.Query(Cimv2, "SELECT Name, AdapterCompatibility, DriverVersion, DriverDate FROM Win32_VideoController");
        if (rows.Count == 0)
        {
            return new(id, title, CheckState.Inconnu, "Aucune carte graphique trouvée",
                "On n'a pas pu lire le pilote de ta carte graphique.",
                "Ouvre le Gestionnaire de périphériques → Cartes graphiques pour voir la carte et son pilote.");
        }
        // A single adapter on the generic driver wins over all the others, even when another card
        // has its maker's driver.
        if (rows.FirstOrDefault(r => (Text(r, "Name") ?? "").Contains("Microsoft Basic Display", StringComparison.OrdinalIgnoreCase)) is not null)
        {
            return new(id, title, CheckState.Attention, "Pilote générique de Microsoft en place",
                "Sans le pilote du fabricant, la carte graphique tourne au ralenti : les jeux sont lents ou refusent de démarrer.",
                "Installe le pilote depuis le site du fabricant de ta carte (NVIDIA, AMD ou Intel), puis redémarre.");
        }
        // The gaming card matters: an NVIDIA or AMD adapter is preferred over an integrated one.
        var gpu = rows.FirstOrDefault(r => (Text(r, "AdapterCompatibility") ?? "") is var c
            && (c.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || c.Contains("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase)))
            ?? rows[0];
        // On a machine whose adapters are neither NVIDIA nor AMD, the first row returned is the
        // one judged.
        var name = Text(gpu, "Name") ?? "Carte graphique";
        var version = Text(gpu, "DriverVersion") ?? "version inconnue";
        // A missing or unparsable DriverDate gives null and the unknown verdict, never a guessed
        // age.
        var date = CimDate(gpu.GetValueOrDefault("DriverDate"));
        if (date is null)
        {
            return new(id, title, CheckState.Inconnu, $"{name}, pilote {version} : date du pilote introuvable",
                "On ne peut pas savoir si ton pilote graphique est récent.",
                "Ouvre l'application du fabricant (NVIDIA App, AMD Adrenalin, Intel Arc Control) pour vérifier les mises à jour.");
        }
        var status = $"{name}, pilote {version} du {date.Value:dd/MM/yyyy}";
        // A driver dated 400 days before the clock gives 400 > 365 and the advice; one dated
        // exactly 365 days back stays Ok.
        if ((_utcNow() - date.Value).TotalDays > DriverMaxDays)
        {
            return new(id, title, CheckState.Conseil, status + " (plus d'un an)",
                "Les pilotes récents corrigent des plantages et améliorent les performances des jeux sortis depuis.",
                "Télécharge le dernier pilote depuis le site du fabricant de ta carte ou son application (NVIDIA App, AMD Adrenalin, Intel Arc Control), puis redémarre.");
        }
        return new(id, title, CheckState.Ok, status,
            "Ton pilote graphique a moins d'un an.",
            "Rien à faire.");
    }

    public CheckResult Bios()
    {
        const string id = "bios-version", title = "BIOS de la carte mère";
        var row = _wmi.Query(Cimv2, "SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        if (row is null)
        {
            return new(id, title, CheckState.Inconnu, "BIOS introuvable",
                "On n'a pas pu lire la version du BIOS.",
                "Ouvre Informations système (msinfo32) → « Version/Date du BIOS ».");
        }
        var version = Text(row, "SMBIOSBIOSVersion") ?? "version inconnue";
        var maker = Text(row, "Manufacturer");
        // Text already trims and turns blank into null, so a blank maker gives "BIOS <version>"
        // without a double space.
        var label = string.IsNullOrEmpty(maker) ? $"BIOS {version}" : $"BIOS {maker} {version}";
        var date = CimDate(row.GetValueOrDefault("ReleaseDate"));
        if (date is null)
        {
            return new(id, title, CheckState.Inconnu, $"{label} : date introuvable",
                "On ne peut pas savoir si ton BIOS est récent.",
                "Ouvre Informations système (msinfo32) → « Version/Date du BIOS », puis compare avec la page de support de ta carte mère.");
        }
        var status = $"{label} du {date.Value:dd/MM/yyyy}";
        // Same day-count rule as the driver, with the 730-day limit.
        if ((_utcNow() - date.Value).TotalDays > BiosMaxDays)
        {
            return new(id, title, CheckState.Conseil, status + " (plus de deux ans)",
                "Les BIOS récents corrigent souvent la stabilité, la compatibilité mémoire et les failles du processeur.",
                "Repère le modèle de ta carte mère (msinfo32 → Produit de la carte de base), puis regarde sur la page de support du fabricant si un BIOS plus récent existe. Ne coupe jamais l'alimentation pendant une mise à jour du BIOS.");
        }
        return new(id, title, CheckState.Ok, status,
            "Ton BIOS a moins de deux ans.",
            "Rien à faire.");
    }

    /// <summary>
    /// Un résultat par périphérique en erreur ("device-error-n"), les suivants regroupés en
    /// "devices-more" ; un seul résultat "devices" quand tout va bien.
    /// </summary>
    public IReadOnlyList<CheckResult> DevicesInError()
    {
        const string title = "Périphériques en erreur";
        const string fix = "Ouvre le Gestionnaire de périphériques, fais un clic droit sur le périphérique → Mettre à jour le pilote, ou désinstalle-le puis redémarre pour que Windows le réinstalle.";
        // The query filters nonzero codes, and the Where below filters again on the parsed codes:
        // an unreadable code becomes 0 and that device is dropped.
        var failing = _wmi.Query(Cimv2, "SELECT Name, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0")
            .Select(r => (Name: Text(r, "Name") ?? "Périphérique sans nom", Code: ToInt(r.GetValueOrDefault("ConfigManagerErrorCode")) ?? 0))
            .Where(d => d.Code != 0)
            .ToList();
        // With nothing failing, one Ok row under the id "devices" stands for the whole check, so
        // the list is never empty.
        if (failing.Count == 0)
        {
            return new[]
            {
                new CheckResult("devices", title, CheckState.Ok, "Aucun périphérique en erreur",
                    "Windows ne signale aucun problème de pilote ou de matériel.", "Rien à faire."),
            };
        }
        // At most the first ten devices get their own row, numbered from 1: "device-error-1" to
        // "device-error-10".
        var results = failing.Take(MaxDeviceRows).Select((d, i) => new CheckResult($"device-error-{i + 1}", d.Name,
            DeviceErrorCodes.StateFor(d.Code), $"Code {d.Code}", DeviceErrorCodes.Explain(d.Code), fix)).ToList();
        // With 13 failing devices, the ten rows above are followed by one "devices-more" row for
        // the last 3.
        var rest = failing.Skip(MaxDeviceRows).ToList();
        if (rest.Count > 0)
        {
            // The group takes the worst state of its members.
            var state = rest.Any(d => DeviceErrorCodes.StateFor(d.Code) == CheckState.Attention) ? CheckState.Attention : CheckState.Conseil;
            // The plural suffix depends on the count: one leftover reads "1 autre périphérique",
            // three read "3 autres périphériques", followed by their names joined by commas.
            results.Add(new CheckResult("devices-more", title, state,
                $"{rest.Count} autre{(rest.Count > 1 ? "s" : "")} périphérique{(rest.Count > 1 ? "s" : "")} en erreur : " + string.Join(", ", rest.Select(d => d.Name)),
                "Windows signale un problème de pilote ou de matériel sur ces périphériques.", fix));
        }
        return results;
    }

    /// <summary>
    /// A missing key or a null value gives null; otherwise the value is converted with the
    /// invariant culture and trimmed, so "  NVIDIA  " becomes "NVIDIA" and whitespace alone becomes
    /// null.
    /// </summary>
    private static string? Text(IReadOnlyDictionary<string, object?> row, string key)
        => row.TryGetValue(key, out var v) && v is not null
            ? Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim() is { Length: > 0 } s ? s : null
            : null;

    /// <summary>Date d'une valeur WMI : DateTime, ou texte CIM "yyyyMMddHHmmss.ffffff+zzz" (seul le jour compte).</summary>
    private static DateTime? CimDate(object? value)
    {
        // A DateTime of unspecified kind is treated as local time by ToUniversalTime before the
        // age comparison.
        if (value is DateTime d) return d.ToUniversalTime();
        // Any other type, such as a number, gives null here and so the unknown verdict.
        var s = value as string;
        // Only the first eight characters are parsed, as midnight UTC of that day; the time and
        // offset after them are ignored, and a shorter or invalid string gives null.
        return s is { Length: >= 8 } && DateTime.TryParseExact(s[..8], "yyyyMMdd", CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var day) ? day : null;
    }
}
