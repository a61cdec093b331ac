namespace Lanvaria.Core.Games;

/// <summary>Secondary information attached to an inventory: leftovers, server of a test client, duplicate.</summary>
/// <param name="Stale">its folder is missing: its registration remains in a launcher (leftover game).</param>
/// <param name="DuplicateGroup">an opaque key shared by inventories that have the same identity;
/// only its equality has a meaning.</param>
/// <param name="TestServerOf">if not <c>null</c>, this inventory is a test server installed in the
/// folder of that client.</param>
public sealed record GameFlags(bool Stale, string? DuplicateGroup, InstalledGame? TestServerOf);
