using System;

namespace Lanvaria.Core.Caches;

/// <summary>Validation failure in rules.json.</summary>
public sealed class RuleFormatException : Exception
{
    /// <summary>The offending rule id.</summary>
    public string? RuleId { get; }

    /// <summary>The field that triggered the rejection (e.g. "id", "paths[0]").</summary>
    public string? Field { get; }
}
