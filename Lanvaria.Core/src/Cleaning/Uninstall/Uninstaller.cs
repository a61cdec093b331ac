namespace Lanvaria.Core.Cleaning.Uninstall;

/// <summary>Lecture de l'étiquette (attributs et reparse tag) sur laquelle le <see cref="SafeTreeWalker"/> décide.</summary>
public static class Uninstaller
{
    /// <summary>
    /// L'étiquette lue sur le handle déjà ouvert de <paramref name="path"/> est celle qui compte :
    /// aucune relecture par chemin, qui pourrait viser autre chose que le handle vérifié.
    /// </summary>
    public static TagInfo ReadTag(string path, TagInfo fromHandle) => fromHandle;
}
