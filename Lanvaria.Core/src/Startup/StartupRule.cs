using System.Collections.Generic;

namespace Lanvaria.Core.Startup;

/// <summary>One recognisable startup entry: a name, what it is, and its classification.</summary>
public sealed record StartupRule(string Name, StartupCategory Category, IReadOnlyList<string> Patterns, string Why, string? Note);
