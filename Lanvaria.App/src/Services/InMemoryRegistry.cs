/*
 * Keeps registry values, startup-folder files and logon tasks in memory behind the same reader and
 * writer interfaces the app uses, so reads and writes can be checked without touching the machine.
 * The registry stores values per (hive, key) pair, with case-insensitive key and value names, and
 * guards every access with one lock. Byte arrays are copied on the way in and on the way out. Only
 * SetStartupApproved validates its input, can be made to fail once, and counts in Writes. The file
 * and task classes are filled through their Add methods or constructor before being read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanvaria.Core.Common;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>
/// Registre en mémoire : lecture et écriture (aperçu et tests).
/// <see cref="Writes"/> compte les écritures réussies pour qu'un test
/// garantisse qu'un aperçu n'applique rien ; <see cref="NextWriteFailure"/>
/// simule un échec d'écriture.
/// </summary>
public sealed class InMemoryRegistry : IRegistryReader, IRegistryWriter
{
    /// <summary>
    /// Single lock shared by Set, the three readers and the Writes increment.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The outer map is keyed by hive plus key path, compared through KeyComparer. Each inner map
    /// holds that key's values by name, compared case-insensitively.
    /// </summary>
    private readonly Dictionary<(Hive Hive, string Key), Dictionary<string, object>> _keys =
        new(new KeyComparer());

    /// <summary>
    /// Counts only SetStartupApproved calls that reached Set; calling Set directly does not change
    /// it.
    /// </summary>
    public int Writes { get; private set; }

    /// <summary>Si non nul, la prochaine écriture lève cette exception (puis est remis à zéro).</summary>
    public Exception? NextWriteFailure { get; set; }

    public void Set(Hive hive, string key, string name, object value)
    {
        lock (_gate)
        {
            // A key comes into existence on its first value. No method here creates an empty key.
            if (!_keys.TryGetValue((hive, key), out Dictionary<string, object>? values))
            {
                _keys[(hive, key)] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            }

            // Storing a copy of a byte array means later changes to the caller's array do not
            // alter the stored value.
            values[name] = value is byte[] bytes ? bytes.ToArray() : value;
        }
    }

    public IReadOnlyList<string> SubKeyNames(Hive h, string key)
    {
        lock (_gate)
        {
            // The immediate children of the key among the stored keys, each named once.
            var prefix = key.TrimEnd('\\') + @"\";
            // Children are found by prefix, so a child appears even when only a deeper key was
            // stored. For example, with key "Run" and a stored "Run\A\B", the result is "A". The
            // key itself never matches, because its own path lacks the trailing backslash.
            return _keys.Keys
                .Where(k => k.Hive == h && k.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(k => k.Key[prefix.Length..].Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public object? GetValue(Hive h, string key, string name)
    {
        lock (_gate)
        {
            // Returns null when either the key or the name is absent. A byte array is returned as
            // a fresh copy.
            return _keys.TryGetValue((h, key), out Dictionary<string, object>? values) && values.TryGetValue(name, out object? value)
                ? value is byte[] bytes ? bytes.ToArray() : value
                : null;
        }
    }

    /// <summary>A stored string reads as "REG_SZ"; any other value, or none, as null.</summary>
    public string? GetValueKind(Hive h, string key, string name) => GetValue(h, key, name) is string ? "REG_SZ" : null;

    public IReadOnlyList<string> ValueNames(Hive h, string key)
    {
        lock (_gate)
        {
            return _keys.TryGetValue((h, key), out Dictionary<string, object>? values)
                ? values.Keys.ToList()
                : [];
        }
    }

    public void SetStartupApproved(Hive hive, string subKey, string name, byte[] value)
    {
        // Copying first means the payload that gets validated and stored cannot change underneath,
        // even if the caller edits its array.
        byte[] payload = (value ?? throw new ArgumentNullException(nameof(value))).ToArray();

        // La clé est validée par StartupApprovedWrite.Validate ; un échec simulé
        // lève avant l'écriture.
        string key = StartupApprovedWrite.Validate(hive, subKey, name, payload);
        // The failure is cleared before it is thrown, so exactly one call fails. Nothing is stored
        // and Writes stays unchanged.
        if (NextWriteFailure is { } failure)
        {
            NextWriteFailure = null;
            throw failure;
        }

        // Stores under the key returned by Validate rather than under the raw subKey.
        Set(hive, key, name, payload);
        lock (_gate)
        {
            Writes++;
        }
    }

    /// <summary>
    /// The hive must match exactly and the key is compared ignoring case. The hash uses the same
    /// case-insensitive comparer, so keys that are equal always hash alike.
    /// </summary>
    private sealed class KeyComparer : IEqualityComparer<(Hive Hive, string Key)>
    {
        public bool Equals((Hive Hive, string Key) x, (Hive Hive, string Key) y) =>
            x.Hive == y.Hive && string.Equals(x.Key, y.Key, StringComparison.OrdinalIgnoreCase);

        public int GetHashCode((Hive Hive, string Key) obj) =>
            HashCode.Combine(obj.Hive, StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Key));
    }
}

/// <summary>Volume fictif pour l'aperçu et les tests.</summary>
public sealed class InMemoryStartupFiles : IStartupFiles
{
    /// <summary>
    /// All four maps ignore case, so lookups succeed whatever the casing of the stored path.
    /// </summary>
    private readonly Dictionary<string, List<string>> _folders = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _existing = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string?> _publishers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Target, string Arguments)> _shortcuts = new(StringComparer.OrdinalIgnoreCase);

    public InMemoryStartupFiles(string userFolder, string commonFolder)
    {
        UserStartupFolder = userFolder;
        CommonStartupFolder = commonFolder;
    }

    public string UserStartupFolder { get; }

    public string CommonStartupFolder { get; }

    public void AddExecutable(string path, string? publisher = null)
    {
        _existing.Add(path);
        if (publisher != null)
        {
            _publishers[path] = publisher;
        }
    }

    public void AddShortcut(string folder, string fileName, string target, string arguments = "")
    {
        if (!_folders.TryGetValue(folder, out List<string>? files))
        {
            _folders[folder] = files = [];
        }

        files.Add(fileName);
        // ResolveShortcut finds an entry only for the path built by Path.Combine(folder,
        // fileName). This is the same shape as a folder from ListFiles joined with one of its
        // names.
        _shortcuts[System.IO.Path.Combine(folder, fileName)] = (target, arguments);
    }

    public IReadOnlyList<string> ListFiles(string folder) =>
        _folders.TryGetValue(folder, out List<string>? files) ? files.ToList() : [];

    /// <summary>
    /// Only paths added through AddExecutable exist. Shortcuts added through AddShortcut are not
    /// counted.
    /// </summary>
    public bool FileExists(string path) => _existing.Contains(path);

    public string? Publisher(string path) => _publishers.TryGetValue(path, out string? p) ? p : null;

    public (string Target, string Arguments)? ResolveShortcut(string lnkPath) =>
        _shortcuts.TryGetValue(lnkPath, out (string, string) entry) ? entry : null;
}

/// <summary>Tâches planifiées fictives.</summary>
public sealed class InMemoryScheduledTasks : IScheduledTasks
{
    private readonly (string Name, string Command, bool Enabled)[] _tasks;

    public InMemoryScheduledTasks(params (string Name, string Command, bool Enabled)[] tasks) => _tasks = tasks;

    /// <summary>
    /// Returns the constructor's array itself, in the order it was given.
    /// </summary>
    public IReadOnlyList<(string Name, string Command, bool Enabled)> LogonTasks() => _tasks;
}
