using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanvaria.Core.Software;

/// <summary>
/// Rapproche les dossiers scannés de ce qui est installé et décide, pour chacun, s'il se rattache
/// à un logiciel, s'il est écarté, ou s'il est un reste candidat (noté par <see cref="CandidateScorer"/>).
/// </summary>
/// <remarks>
/// The first rule that applies gives the verdict; <see cref="Explain"/> reports that rule, so the
/// count of associated folders and the explanation panel judge exactly as <see cref="Analyze"/>.
/// </remarks>
public sealed class OrphanDetector
{
    /// <summary>Executables changed within this window mark a program that is probably still in use.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(30);

    private static readonly string[] BinaryExtensions = [".exe", ".dll"];

    private readonly OrphanRules _rules;
    private readonly NameMatcher _names;

    /// <summary>One name index per snapshot, shared by Analyze and every later Explain.</summary>
    private readonly ConditionalWeakTable<InstalledSnapshot, NameMatcher.InstalledNames> _indexes = new();

    public OrphanDetector(OrphanRules rules)
    {
        _rules = rules;
        _names = new NameMatcher(rules);
    }

    /// <summary>Les dossiers qu'aucune règle ne rattache ni n'écarte, notés.</summary>
    public IReadOnlyList<OrphanCandidate> Analyze(IReadOnlyList<FolderInfo> folders, InstalledSnapshot installed, DateTime nowUtc)
    {
        var candidates = new List<OrphanCandidate>();
        foreach (var folder in folders)
        {
            if (Explain(folder, installed, nowUtc).Verdict == FolderVerdict.Candidate)
            {
                candidates.Add(CandidateScorer.Score(folder, _rules, installed.Complete, nowUtc));
            }
        }
        return candidates;
    }

    /// <summary>Le verdict d'un dossier, la règle qui l'a donné et sa phrase d'explication.</summary>
    public FolderExplanation Explain(FolderInfo folder, InstalledSnapshot installed, DateTime nowUtc)
    {
        var name = folder.Name;
        var installShield = FolderLocations.Is(folder.Location, FolderLocations.InstallShield);

        if (folder.IsHiddenSystem || folder.IsReparsePoint)
        {
            return Excluded(AssociationRule.Attributes, "Dossier caché et système, ou lien : jamais proposé.");
        }
        // As in the scanner, name rules never apply under the InstallShield root.
        if (!installShield && _rules.SystemFolders.Any(s => s.Matches(name, folder.Location)))
        {
            return Excluded(AssociationRule.SystemFolder, "Dossier de Windows ou partagé par plusieurs logiciels : jamais proposé.");
        }
        if (!installShield && _names.IsNeverCandidate(name))
        {
            return Excluded(AssociationRule.NeverCandidate, "Dossier que les règles écartent toujours : jamais proposé.");
        }
        if (!FolderLocations.IsKnown(folder.Location))
        {
            return Excluded(AssociationRule.UnknownLocation, "Emplacement non reconnu : écarté par prudence.");
        }
        if (folder.HasRunningProcess)
        {
            return Associated(AssociationRule.RunningProcess, null, "Un programme lancé depuis ce dossier tourne en ce moment.");
        }
        if (KnownPath(folder.Path, installed) is { } known)
        {
            return Associated(AssociationRule.KnownInstallPath, known, $"Dossier d'installation déclaré par un logiciel installé : {known}.");
        }

        var index = _indexes.GetValue(installed, NameMatcher.Index);
        if (installShield)
        {
            return InstallShield(folder, name, installed, index);
        }

        if (_names.Find(name, index) is { } match)
        {
            return Associated(match.Rule, match.MatchedWith, $"Se rattache à « {match.MatchedWith} » ({match.How}).");
        }
        // A folder often names its executable rather than the product itself.
        if (NameMatcher.AnyExecutable(folder.TopLevelNames))
        {
            foreach (var child in folder.TopLevelNames!)
            {
                var bare = BinaryExtensions.Any(e => child.EndsWith(e, StringComparison.OrdinalIgnoreCase)) ? Path.GetFileNameWithoutExtension(child) : child;
                if (_names.FindStrict(bare, index) is { } childMatch)
                {
                    return Associated(AssociationRule.ChildName, childMatch.MatchedWith, $"« {child} », dans ce dossier, se rattache à « {childMatch.MatchedWith} » ({childMatch.How}).");
                }
            }
        }

        if (folder.ContainsDrivers)
        {
            return Excluded(AssociationRule.Drivers, "Contient des pilotes (.sys) : écarté par prudence.");
        }
        if (folder.HasExecutables && nowUtc - folder.LastWriteUtc < RecentWindow)
        {
            return Excluded(AssociationRule.RecentExecutables, "Contient des programmes modifiés ces 30 derniers jours : sans doute encore utilisé, écarté par prudence.");
        }
        if (folder.IsEmpty && !FolderLocations.IsAppData(folder.Location))
        {
            return Excluded(AssociationRule.EmptyOutsideAppData, "Dossier vide hors AppData : souvent réservé par Windows ou un installeur, écarté.");
        }

        return new FolderExplanation(FolderVerdict.Candidate, AssociationRule.None, null, "Aucun logiciel installé ne se rattache à ce dossier.");
    }

    /// <summary>
    /// Un dossier d'InstallShield porte l'identifiant du programme installé : il reste tant qu'une
    /// clé de désinstallation porte cet identifiant ou que son produit est installé.
    /// </summary>
    private FolderExplanation InstallShield(FolderInfo folder, string name, InstalledSnapshot installed, NameMatcher.InstalledNames index)
    {
        if (!Guid.TryParse(name, out var guid))
        {
            return Excluded(AssociationRule.InstallShieldNotGuid, "Ce nom n'est pas un identifiant d'installation : dossier InstallShield non reconnu, écarté par prudence.");
        }
        if (installed.UninstallGuids.Contains(guid))
        {
            return Associated(AssociationRule.InstallShieldReferenced, name, "Une clé de désinstallation porte cet identifiant : le programme est toujours installé.");
        }
        if (!string.IsNullOrWhiteSpace(folder.ProductName) && _names.Find(folder.ProductName, index) is { } match)
        {
            return Associated(AssociationRule.InstallShieldProductInstalled, match.MatchedWith, $"Le produit « {folder.ProductName} » (Setup.ini) est toujours installé : « {match.MatchedWith} ».");
        }
        if (!installed.Complete)
        {
            return Excluded(AssociationRule.InstallShieldIncomplete, "La liste des programmes installés est incomplète : impossible de dire si cet identifiant sert encore, écarté par prudence.");
        }
        return new FolderExplanation(FolderVerdict.Candidate, AssociationRule.None, null, "Aucune clé de désinstallation ne porte cet identifiant.");
    }

    /// <summary>A declared install folder (or Store data folder) that is this folder or lies inside it.</summary>
    private static string? KnownPath(string folderPath, InstalledSnapshot installed)
    {
        var folder = Path.TrimEndingDirectorySeparator(folderPath);
        return installed.KnownInstallPaths.Concat(installed.AppxDataPaths).FirstOrDefault(p =>
            p.Equals(folder, StringComparison.OrdinalIgnoreCase)
            || p.StartsWith(folder + @"\", StringComparison.OrdinalIgnoreCase));
    }

    private static FolderExplanation Associated(AssociationRule rule, string? with, string message) =>
        new(FolderVerdict.Associated, rule, with, message);

    private static FolderExplanation Excluded(AssociationRule rule, string message) =>
        new(FolderVerdict.Excluded, rule, null, message);

    /// <summary>
    /// A file-name pattern in the <c>-like</c> form (<c>*</c>, <c>?</c>, <c>[a-z]</c>) as an anchored,
    /// case-insensitive regex.
    /// </summary>
    public static Regex GlobToRegex(string pattern)
    {
        var sb = new StringBuilder("^");
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            var close = c == '[' ? pattern.IndexOf(']', i + 2) : -1;
            if (c == '*')
            {
                sb.Append(".*");
            }
            else if (c == '?')
            {
                sb.Append('.');
            }
            else if (close > 0)
            {
                // The set keeps its ranges; characters regex gives a meaning to inside a set are escaped.
                sb.Append('[');
                foreach (var s in pattern[(i + 1)..close])
                {
                    sb.Append(s is '\\' or '^' or '[' ? "\\" + s : s.ToString());
                }
                sb.Append(']');
                i = close;
            }
            else
            {
                sb.Append(Regex.Escape(c.ToString()));
            }
        }
        return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
