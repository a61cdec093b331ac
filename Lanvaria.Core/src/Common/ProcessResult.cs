namespace Lanvaria.Core.Common;

/// <summary>
/// Completed is the zero value, so an unset status reads as Completed.
/// </summary>
public enum ProcessStatus { Completed, NotFound, TimedOut, Cancelled }

public interface IProcessRunner
{
    Task<ProcessResult> RunAsync(string exe, string args, TimeSpan timeout, CancellationToken ct);
}

public interface IProcessElevation
{
    bool IsElevated { get; }
}

/// <summary>
/// Code de sortie, sortie standard (tronquée au-delà de la limite du lanceur) et statut.
/// </summary>
public sealed record ProcessResult(int ExitCode, string StdOut, ProcessStatus Status, bool Truncated = false);
