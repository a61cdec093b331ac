namespace Lanvaria.Core.Caches;

/// <summary>
/// Ce qui a été retiré de la sélection d'un nettoyage de l'espace disque, et pourquoi.
/// </summary>
public enum SelectionNoteKind
{
    LeftOut,
    Redirected,
    NeedsPermanentOption,
    Info,
}

/// <summary>
/// Path and RuleId are nullable, so a note need not name a path or a rule.
/// </summary>
public sealed record SelectionNote(SelectionNoteKind Kind, string Text, string? Path, string? RuleId);
