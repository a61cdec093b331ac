/*
 * Parses an elevated JSON payload into a startup toggle request and applies it through
 * StartupToggler.ApplyElevated, returning a rejected parse as a failed result rather than an
 * exception.
 */
using System.IO;
using System.Text.Json;
using Lanvaria.Core.Common;

namespace Lanvaria.Core.Startup;

/// <summary>Pont entre la charge utile d'élévation et <see cref="StartupToggler"/>.</summary>
public static class StartupElevatedToggle
{
    public static ToggleResult Execute(
        JsonElement payload,
        Lanvaria.Core.Common.IRegistryReader reg,
        IStartupFiles files,
        IRegistryWriter writer,
        Func<DateTime>? utcNow = null)
    {
        StartupToggleRequest request;
        try
        {
            request = StartupToggleRequest.Parse(payload);
        }
        catch (InvalidDataException ex)
        {
            // Parse throws InvalidDataException for malformed, incomplete or disallowed payloads;
            // only that type is caught here, so any other exception still propagates.
            return ToggleResult.Failed("Demande refusée : " + ex.Message);
        }
        return new StartupToggler(writer, reg, files, utcNow).ApplyElevated(request);
    }
}
