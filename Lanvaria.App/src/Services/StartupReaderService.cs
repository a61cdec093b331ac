/*
 * Supplies startup scans from one of two readers: one built lazily from the rules folder beside
 * the executable, or one given by the caller.
 */
using System.IO;
using Lanvaria.Core.Startup;

namespace Lanvaria.App.Services;

/// <summary>Reader built from the rules packaged next to the executable.</summary>
public sealed class MachineStartupReaderService : IStartupReaderService
{
    /// <summary>
    /// Rules load on the first Read; a load failure is cached by Lazy and rethrown on later reads.
    /// </summary>
    private readonly Lazy<StartupReader> _reader = new(() => StartupReader.ForThisMachine(
        StartupRulesLoader.LoadDefault(Path.Combine(AppContext.BaseDirectory, "rules"))));

    public StartupScan Read() => _reader.Value.Read();
}

public sealed class StartupReaderService : IStartupReaderService
{
    private readonly StartupReader _reader;

    public StartupReaderService(StartupReader reader) => _reader = reader;

    public StartupScan Read() => _reader.Read();
}
