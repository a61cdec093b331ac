/*
 * Holds one memory module's part number and configured speed in MHz.
 */
namespace Lanvaria.Core.Checkup;

public sealed record RamModule(string PartNumber, int ConfiguredMhz);
