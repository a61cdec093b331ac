namespace Lanvaria.Core.Games;

/// <summary>Malformed VDF text, with the line and column where it went wrong.</summary>
public sealed class VdfFormatException(string message, int line, int column) : FormatException(message)
{
    public int Line { get; } = line;
    public int Column { get; } = column;
}

/// <summary>
/// One node of a Steam VDF document. A leaf carries a value; a branch carries ordered entries,
/// duplicates kept, and an ordinal case-insensitive index for the single-child lookups that stay
/// O(1) on a 10 000-key <c>libraryfolders.vdf</c>.
/// </summary>
public sealed class VdfNode
{
    /// <summary>
    /// This stays null until the first Add, so leaves and empty branches allocate no list.
    /// </summary>
    private List<KeyValuePair<string, VdfNode>>? _entries;
    // Materialised behind a volatile field: two concurrent readers build the same Dictionary
    // and one publishes it, so neither ever observes a partial index. Benign either way.
    private volatile Dictionary<string, VdfNode>? _index;

    // A branch never carries a value, even empty. Leaf-ness is decided by this flag, not by
    // "Value is null": an empty quoted value `"tag" ""` has Value == "" and must not collapse
    // to null or a consumer could no longer tell a childless branch from an empty leaf.
    private readonly bool _isObject;

    /// <summary>
    /// Branches are built with a null value and leaves with a non-null value; only the two
    /// factories below call this.
    /// </summary>
    private VdfNode(string? value, bool isObject)
    {
        Value = value;
        _isObject = isObject;
    }

    internal static VdfNode NewValue(string value) => new(value, false);
    internal static VdfNode NewObject() => new(null, true);

    /// <summary>Leaf value; null on a branch.</summary>
    public string? Value { get; }

    /// <summary>True for a branch ({ ... }), false for a leaf value.</summary>
    public bool IsObject => _isObject;

    /// <summary>Every key in document order, duplicates included.</summary>
    public IReadOnlyList<KeyValuePair<string, VdfNode>> Entries => _entries ?? NoEntries;

    /// <summary>First-wins case-insensitive view for the single-child lookups.</summary>
    public IReadOnlyDictionary<string, VdfNode> Children => _entries is null ? NoChildren : Index();

    /// <summary>First node bound to <paramref name="key"/> (ordinal, case-insensitive), or null.</summary>
    public VdfNode? this[string key]
        => _entries is not null && Index().TryGetValue(key, out var n) ? n : null;

    /// <summary>Every node bound to <paramref name="key"/>, in document order (ACF <c>optionalfeature</c>).</summary>
    public IEnumerable<VdfNode> All(string key)
        => Entries.Where(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)).Select(e => e.Value);

    /// <summary>Value of the node at <paramref name="key"/> (e.g. <c>apps</c> inside <c>LibraryFolder</c>).</summary>
    public string? GetValue(string key) => this[key]?.Value;

    private Dictionary<string, VdfNode> Index()
    {
        // The index is rebuilt after every Add, because Add clears it.
        if (_index is { } cached) return cached;

        var built = new Dictionary<string, VdfNode>(_entries!.Count, StringComparer.OrdinalIgnoreCase);
        // The earliest duplicate wins, so this[key] is always the first node that All(key) yields.
        foreach (var e in _entries) built.TryAdd(e.Key, e.Value); // first wins
        // The index is published only once it is fully built, so a reader never sees a half-filled
        // dictionary.
        _index = built;
        return built;
    }

    internal void Add(string key, VdfNode child)
    {
        (_entries ??= []).Add(new KeyValuePair<string, VdfNode>(key, child));
        _index = null; // invalidate: the parser interleaves Add with reads while a child is still open
    }

    private static readonly IReadOnlyList<KeyValuePair<string, VdfNode>> NoEntries = Array.Empty<KeyValuePair<string, VdfNode>>();
    /// <summary>
    /// One shared empty instance serves every branch without entries, and it is exposed only as
    /// read-only.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, VdfNode> NoChildren = new Dictionary<string, VdfNode>(StringComparer.OrdinalIgnoreCase);
}
