using System;
using System.Threading;
using System.Threading.Tasks;

namespace Lanvaria.App.Services;

/// <summary>
/// A <see cref="IPageAnalysis"/> backed by a delegate, for the analyses that an existing service
/// already exposes as a single asynchronous call rather than as a session to drive.
/// </summary>
public sealed class PageAnalysis : IPageAnalysis
{
    private readonly Func<CancellationToken, Task<PageAnalysisOutcome>> _analyze;

    public PageAnalysis(string title, string runningText, Func<CancellationToken, Task<PageAnalysisOutcome>> analyze)
    {
        _analyze = analyze;
        Title = title;
        RunningText = runningText;
    }

    public string Title { get; }

    public string RunningText { get; }

    /// <summary>
    /// The delegate is invoked anew on every call, so each run gets its own task; any cancellation
    /// handling is up to the delegate.
    /// </summary>
    public Task<PageAnalysisOutcome> AnalyzeAsync(CancellationToken ct) => _analyze(ct);
}
