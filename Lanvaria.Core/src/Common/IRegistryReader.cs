namespace Lanvaria.Core.Common;

/// <summary>
/// Lecture seule du registre, derrière une interface pour que les règles
/// puissent s'exécuter sur un registre en mémoire.
/// </summary>
public interface IRegistryReader
{
    /// <summary>Noms des sous-clés immédiates (liste vide si la clé manque).</summary>
    IReadOnlyList<string> SubKeyNames(Hive h, string key);

    /// <summary>Noms des valeurs de la clé (liste vide si la clé manque).</summary>
    IReadOnlyList<string> ValueNames(Hive h, string key);

    /// <summary>"REG_SZ" ou "REG_EXPAND_SZ" pour une valeur texte, sinon null.</summary>
    string? GetValueKind(Hive h, string key, string name);

    /// <summary>Valeur nommée non développée, ou null si absente.</summary>
    object? GetValue(Hive h, string key, string name);
}
