using System.Text.Json;

namespace Lanvaria.Core.Cleaning;

/// <summary>
/// One unit of work an elevated clean instance performs. The kind travels with its own
/// payload so the elevated side is a plain dispatcher — no process-global state, no ref
/// parameters (an async method cannot carry them).
/// </summary>
public sealed record ElevatedOperation(string Kind, JsonElement Payload, string ResultPath);
