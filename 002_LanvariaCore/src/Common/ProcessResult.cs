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
