namespace Lanvaria.App.Services;

/// <summary>
/// Une analyse de page que <see cref="GlobalAnalysis"/> lance : son titre (dans le bilan), le
/// texte affiché pendant qu'elle tourne, et l'analyse elle-même.
/// </summary>
public interface IPageAnalysis
{
    string Title { get; }

    string RunningText { get; }

    Task<PageAnalysisOutcome> AnalyzeAsync(CancellationToken ct);
}
