/*
 * Turns a device error code into a French explanation and a severity for the device report.
 * Explain looks the code up in Texts and falls back to a generic line naming the code. StateFor
 * rates a code as Conseil when it belongs to Benign and as Attention in every other case,
 * including codes absent from Texts. The two lookups are independent, so a code can be explained
 * with no matching severity rule, or graded with no known text.
 */
using System.Collections.Generic;

namespace Lanvaria.Core.Checkup;

/// <summary>Correspondance code d’erreur de périphérique → libellé clair (en français, d’après les codes CM_PROB_* de Microsoft).</summary>
public static class DeviceErrorCodes
{
    /// <summary>
    /// Keys are sparse: codes such as 0, 2, 55 or any value above 56 have no entry and go through
    /// the fallback in Explain. Only this class reads the dictionary, and the shown code never
    /// modifies it after initialisation.
    /// </summary>
    private static readonly Dictionary<int, string> Texts = new()
    {
        [1] = "Le périphérique n'est pas configuré correctement.",
        [3] = "Le pilote est corrompu, ou Windows manque de mémoire ou d'autres ressources.",
        [10] = "Le périphérique ne démarre pas : son pilote est absent, incompatible ou en échec.",
        [12] = "Le périphérique n'a pas assez de ressources libres (interruption, adresse mémoire) : conflit avec un autre périphérique.",
        [14] = "Le périphérique ne fonctionnera correctement qu'après un redémarrage de l'ordinateur.",
        [16] = "Windows ne parvient pas à identifier toutes les ressources que ce périphérique utilise.",
        [18] = "Le pilote du périphérique doit être réinstallé.",
        [19] = "La configuration du périphérique dans le registre est incomplète ou endommagée.",
        [21] = "Windows est en train de retirer ce périphérique.",
        [22] = "Le périphérique est désactivé (par toi, un logiciel ou le BIOS).",
        [24] = "Le périphérique est absent, ne fonctionne pas correctement ou son pilote n'est pas complètement installé.",
        [28] = "Aucun pilote n'est installé pour ce périphérique.",
        [29] = "Le périphérique est désactivé dans le BIOS ou le micrologiciel : il n'a pas reçu de ressources.",
        [31] = "Le périphérique ne fonctionne pas correctement : Windows ne parvient pas à charger son pilote.",
        [32] = "Le service du pilote est désactivé : un autre pilote le remplace ou sa configuration est incorrecte.",
        [33] = "Windows ne peut pas déterminer les ressources dont ce périphérique a besoin.",
        [34] = "Windows ne peut pas déterminer les réglages du périphérique : ils doivent être configurés à la main.",
        [35] = "Le micrologiciel (BIOS) de l'ordinateur ne fournit pas assez d'informations pour configurer ce périphérique.",
        [36] = "Le périphérique demande une interruption PCI alors qu'il est configuré pour une interruption ISA (ou l'inverse) : le BIOS doit la réattribuer.",
        [37] = "Windows ne parvient pas à initialiser le pilote de ce périphérique.",
        [38] = "Windows ne peut pas charger le pilote : une ancienne instance est encore en mémoire.",
        [39] = "Windows ne peut pas charger le pilote : il est corrompu ou introuvable.",
        [40] = "Windows ne peut pas accéder au périphérique : l'information de service dans le registre est manquante ou incorrecte.",
        [41] = "Le pilote est chargé, mais Windows ne trouve pas le périphérique matériel.",
        [42] = "Windows ne peut pas charger le pilote : un périphérique identique est déjà présent (doublon).",
        [43] = "Windows a arrêté ce périphérique : il a signalé un problème (souvent un pilote ou un matériel défaillant).",
        [44] = "Une application ou un service a arrêté ce périphérique.",
        [45] = "Le périphérique n'est pas branché en ce moment (il est simplement absent).",
        [46] = "Windows ne peut pas accéder au périphérique : le système est en cours d'arrêt.",
        [47] = "Le périphérique a été préparé pour un retrait sécurisé, mais n'est pas encore débranché.",
        [48] = "Le logiciel de ce périphérique est bloqué car il est connu pour des problèmes avec Windows : il faut un pilote plus récent.",
        [49] = "Windows ne peut pas démarrer de nouveaux périphériques : la ruche du registre système est trop grande.",
        [50] = "Windows ne peut pas appliquer toutes les propriétés de ce périphérique.",
        [51] = "Le périphérique attend un autre périphérique qui n'a pas encore démarré.",
        [52] = "Windows ne peut pas vérifier la signature numérique du pilote : il est non signé ou modifié.",
        [53] = "Le périphérique est réservé par le débogueur du noyau Windows.",
        [54] = "Le périphérique est en échec et Windows tente de le réinitialiser (ou attend la fin d'une réinitialisation).",
        [56] = "Windows est encore en train de terminer la configuration de classe de ce périphérique.",
    };

    // Codes qui traduisent un état transitoire ou voulu plutôt qu'une panne.
    private static readonly HashSet<int> Benign = new() { 14, 21, 22, 45, 47, 51, 54, 56 };

    /// <summary>
    /// An unlisted code shows its number in the fallback, so 55 yields "Code 55 : erreur non
    /// répertoriée". Zero and negative codes take the same path, since none of them is a key.
    /// </summary>
    public static string Explain(int code) =>
        Texts.TryGetValue(code, out var text) ? text : $"Code {code} : erreur non répertoriée";

    /// <summary>
    /// Every code in Benign also has a text in Texts, so benign codes always get a specific
    /// explanation. For example, 45 gives Conseil, 43 gives Attention, and an unlisted code such as
    /// 99 is also rated Attention, because only membership in Benign lowers the severity.
    /// </summary>
    public static CheckState StateFor(int code) =>
        Benign.Contains(code) ? CheckState.Conseil : CheckState.Attention;
}
