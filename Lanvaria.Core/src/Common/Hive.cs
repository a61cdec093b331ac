/*
 * Declares three registry hives and a WQL query interface that returns rows as string-keyed
 * dictionaries.
 */
namespace Lanvaria.Core.Common;

/// <summary>Une ruche du registre.</summary>
public enum Hive { LocalMachine64, LocalMachine32, CurrentUser }

public interface IWmiQuery
{
    IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(string scope, string wql);
}
