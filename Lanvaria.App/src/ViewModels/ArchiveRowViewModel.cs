using System.IO;
using Lanvaria.Core.Common;
using Lanvaria.Core.Files;

namespace Lanvaria.App.ViewModels;

/// <summary>Une ligne de l'onglet « Archives et volumes ».</summary>
public sealed class ArchiveRowViewModel : FileRowViewModel
{
    public ArchiveRowViewModel(DuplicatesViewModel owner, ArchiveFinding finding, string? protection) : base(owner, finding.ArchivePath, finding.Size, protection)
    {
        Finding = finding;
    }

    public ArchiveFinding Finding { get; }

    /// <summary>
    /// Vrai quand une partie du jeu est déjà à la corbeille : le reste ne se coche plus.
    /// </summary>
    public bool IsIncomplete => IncompleteMessage != null;

    /// <summary>Le motif dit au nombre réel de parties envoyées, pas qu'une seule.</summary>
    public string? IncompleteMessage { get; private set; }

    public void MarkIncomplete(int sentParts)
    {
        // The message is set first because IsIncomplete and CanSelect derive from it.
        // Notifications raised earlier would report the old state.
        IncompleteMessage = IncompleteTextFor(sentParts);
        OnPropertyChanged(nameof(IncompleteMessage));
        OnPropertyChanged(nameof(IsIncomplete));
        NotifyCanSelect();
        // The tick is refreshed last, once CanSelect has changed, so the box matches the owner for
        // a row that can no longer be selected.
        RefreshSelection();
    }

    /// <summary>
    /// Only exactly 1 gets the singular text. Zero, negative and larger counts all get the plural.
    /// </summary>
    public static string IncompleteTextFor(int sentParts) => sentParts switch
    {
        1 => "Jeu incomplet : une partie est déjà à la corbeille. Restaure-la depuis la corbeille, ou supprime le reste toi-même.",
        _ => "Jeu incomplet : des parties sont déjà à la corbeille. Restaure-les depuis la corbeille, ou supprime le reste toi-même.",
    };

    /// <summary>
    /// An incomplete set blocks ticking even for a row that is not protected.
    /// </summary>
    public override bool CanSelect => base.CanSelect && !IsIncomplete;

    /// <summary>« Déjà extraite » n'est plus la seule nature : un jeu peut ranger image et version compressée sans dossier extrait (C67).</summary>
    public string KindText => Finding.Kind == "paire-img"
        ? "Image et version compressée"
        : "Déjà extraite";

    /// <summary>Libellé de l'entrée reliée, selon sa nature.</summary>
    public string RelatedLabel => Finding.Kind == "paire-img" ? "Image : " : "Dossier extrait : ";

    public string RelatedPath => Finding.RelatedPath;
    /// <summary>
    /// Trimming the trailing backslash first makes a folder path give the folder's name instead of
    /// an empty string.
    /// </summary>
    public string RelatedName => global::System.IO.Path.GetFileName(Finding.RelatedPath.TrimEnd('\\'));

    public string Explanation => Finding.Explanation;

    /// <summary>Le motif dit au nombre de parties vu, pas juste qu'elles existent ailleurs.</summary>
    public string PartsText => Finding.Parts.Count > 1 || Finding.MultiPart
        ? Fr.Count(Math.Max(1, Finding.Parts.Count)) + " parties vues par l'analyse"
        : "";

    /// <summary>
    /// A MultiPart finding with an empty Parts list still reports 1 part, through the Math.Max in
    /// PartsText.
    /// </summary>
    public bool HasParts => PartsText.Length > 0;

    public string AccessibleName => Name + ", " + SizeText + ", " + KindText
        + (IsProtected ? ", " + ProtectedBadge : "");
}
