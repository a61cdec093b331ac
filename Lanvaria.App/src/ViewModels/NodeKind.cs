namespace Lanvaria.App.ViewModels;

/// <summary>Ce qu'une ligne de l'arbre représente : un dossier, un fichier, ou le regroupement des petits fichiers.</summary>
public enum NodeKind { Directory, File, SmallFiles }
