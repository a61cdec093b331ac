/*
 * Runs a WQL query against a WMI scope and copies each result object's properties into a
 * case-insensitive dictionary, returning one dictionary per object. The constructor's timeout,
 * defaulting to 10 s, bounds both the connection and the enumeration. Each object is disposed
 * right after its properties are copied, so the returned list holds only values.
 */
using System.Management;

namespace Lanvaria.Core.Common;

/// <summary>
/// wmic.exe a été retiré de Windows 11 24H2 : requête directe du moteur WMI.
/// </summary>
public sealed class WmiQuery : IWmiQuery
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _timeout;

    public WmiQuery(TimeSpan? timeout = null)
    {
        var value = timeout ?? DefaultTimeout;
        // A null, zero or negative timeout falls back to 10 s.
        _timeout = value > TimeSpan.Zero ? value : DefaultTimeout;
    }

    public IReadOnlyList<IReadOnlyDictionary<string, object?>> Query(
        string scope, string wql)
    {
        var list = new List<IReadOnlyDictionary<string, object?>>();
        var timeout = _timeout;
        string scopeText = scope;
        ConnectionOptions connectionOptions = new()
        {
            Timeout = timeout,
        };
        ManagementScope managementScope = new(scopeText, connectionOptions);
        System.Management.EnumerationOptions enumOptions = new()
        {
            Timeout = timeout,
            // Les objets ne sont pas conservés après lecture, et l'énumération
            // commence sans attendre la fin de la requête.
            Rewindable = false,
            ReturnImmediately = true,
        };

        using ManagementObjectSearcher searcher = new(managementScope, new ObjectQuery(wql), enumOptions);
        using ManagementObjectCollection results = searcher.Get();
        // With ReturnImmediately, results arrive as the loop advances, so a query failure or
        // timeout can throw here; nothing catches it, and it reaches the caller.
        foreach (ManagementBaseObject management in results)
        {
            using (management)
            {
                // Case-insensitive keys, so a lookup for "name" finds a "Name" property.
                var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (PropertyData property in management.Properties)
                    values[property.Name] = property.Value;
                list.Add(values);
            }
        }

        return list;
    }
}
