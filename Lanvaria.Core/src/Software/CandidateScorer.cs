using System;
using System.Collections.Generic;
using System.Linq;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Software;

/// <summary>
/// Note un reste candidat de 0 à 100 : son âge et son contenu montent ou baissent la confiance, et
/// chaque raison de douter devient un avertissement écrit.
/// </summary>
public static class CandidateScorer
{
    /// <summary>Added to every candidate scored while the installed list was incomplete.</summary>
    public const string IncompleteListWarning =
        "La liste des programmes installés n'a pas pu être lue en entier : résultat moins fiable.";

    public static OrphanCandidate Score(FolderInfo folder, OrphanRules rules, bool snapshotComplete, DateTime nowUtc)
    {
        // Base 60 falls in "À vérifier" (40 to 69). Example: an empty folder unchanged for a year,
        // with a complete list, scores 60 + 20 + 15 = 95, "Reste probable".
        var score = 60;
        var reasons = new List<string> { "Aucun logiciel installé ne porte ce nom ni ne déclare ce dossier." };
        var warnings = new List<string>();

        var age = nowUtc - folder.LastWriteUtc;
        // Average month length, truncated: 400 days gives 13 months.
        var months = (int)(age.TotalDays / 30.44);
        if (age.TotalDays >= 365)
        {
            score += 20;
            reasons.Add($"Rien n'y a changé depuis {months} mois.");
        }
        else if (age.TotalDays >= 180)
        {
            score += 10;
            reasons.Add($"Rien n'y a changé depuis {months} mois.");
        }
        else if (age < OrphanDetector.RecentWindow)
        {
            // Ages between RecentWindow and 180 days leave the score unchanged and add no reason.
            score -= 15;
            warnings.Add("Modifié ces 30 derniers jours : un programme s'en sert peut-être encore.");
        }

        if (folder.IsEmpty)
        {
            score += 15;
            reasons.Add("Le dossier est vide.");
        }
        if (folder.HasExecutables)
        {
            score -= 10;
            warnings.Add("Contient des programmes (.exe, .dll…) : peut-être un logiciel portable.");
        }

        // Both names go through NameMatcher.Normalize before comparison.
        var personal = folder.MayHoldPersonalData
            || rules.PersonalDataNames.Any(n => NameMatcher.Normalize(n) == NameMatcher.Normalize(folder.Name));
        if (personal)
        {
            score -= 25;
            warnings.Add("Peut contenir des données personnelles (sauvegardes, profils, mondes) : vérifie avant de supprimer.");
        }
        if (folder.TopLevelNames?.Any(n => rules.ModpackMarkers.Contains(n.Trim(), StringComparer.OrdinalIgnoreCase)) == true)
        {
            score -= 20;
            warnings.Add("Ressemble à une instance de jeu moddé : tes mondes et réglages peuvent s'y trouver.");
        }
        if (folder.IsIncompletelyRead)
        {
            score -= 10;
            warnings.Add("Dossier lu en partie seulement : sa taille est un minimum et tout son contenu n'a pas été vu.");
        }
        if (!snapshotComplete)
        {
            score -= 20;
            warnings.Add(IncompleteListWarning);
        }

        // Clamped only after all adjustments. Worst case: 60 - 15 - 10 - 25 - 20 - 10 - 20 = -40,
        // which becomes 0.
        score = Math.Clamp(score, 0, 100);
        var label = score >= 70 ? "Reste probable" : score >= 40 ? "À vérifier" : "Douteux";
        // Possible personal data forces Risky whatever the score; otherwise the candidate is left
        // for the user to decide.
        return new OrphanCandidate(
            folder.Path,
            folder.SizeOnDisk,
            score,
            label,
            reasons,
            warnings,
            folder.Location,
            FolderLocations.RequiresAdmin(folder.Location),
            personal ? RiskLevel.Risky : RiskLevel.Decide);
    }
}
