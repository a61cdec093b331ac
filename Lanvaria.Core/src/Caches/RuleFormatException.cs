using System;

namespace Lanvaria.Core.Caches;

/// <summary>Validation failure in rules.json.</summary>
public sealed class RuleFormatException : Exception
{
    /// <summary>The offending rule id.</summary>
    public string? RuleId { get; }

    /// <summary>The field that triggered the rejection (e.g. "id", "paths[0]").</summary>
    public string? Field { get; }

    /// <summary>The message names the rule (or file) and the field, then the reason.</summary>
    public RuleFormatException(string? ruleId, string? field, string message)
        : base($"« {ruleId} », {field} : {message}")
    {
        RuleId = ruleId;
        Field = field;
    }
}
