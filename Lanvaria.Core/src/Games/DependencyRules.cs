namespace Lanvaria.Core.Games;

/// <summary>The gaming-tool dependency rules read from <c>dependencies.json</c>.</summary>
public sealed record DependencyRules(IReadOnlyList<DependencyRule> Tools)
{
    /// <summary>
    /// One shared instance with an empty, fixed-size tool list.
    /// </summary>
    public static DependencyRules Empty { get; } = new(Array.Empty<DependencyRule>());
}
