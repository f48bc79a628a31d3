/*
 * Immutable record of a scan's full outcome, with helpers that count or test findings against a
 * severity threshold.
 */
namespace TelvoRix.Core.Model;

/// <summary>The complete, authoritative outcome of a scan.</summary>
public sealed record ScanResult
{
    required public IReadOnlyList<Finding> Findings { get; init; }
    required public IReadOnlyList<ScanDiagnostic> Diagnostics { get; init; }
    required public ScanStatistics Statistics { get; init; }
    required public RulePackInfo RulePack { get; init; }
    /// <summary>
    /// Optional parts default to empty values rather than null.
    /// </summary>
    public IReadOnlyList<DependencyComponent> Components { get; init; } = Array.Empty<DependencyComponent>();
    public PolicyEvaluation Policy { get; init; } = PolicyEvaluation.NotEvaluated;
    public DateTimeOffset StartedUtc { get; init; }
    public DateTimeOffset FinishedUtc { get; init; }
    public IReadOnlyList<string> ScannedRoots { get; init; } = Array.Empty<string>();
    public string ToolVersion { get; init; } = "0.0.0";

    /// <summary>
    /// Compares by Severity's numeric order, so an empty Findings list gives 0 here and false
    /// below.
    /// </summary>
    public int CountAtOrAbove(Severity threshold) => Findings.Count(f => f.Severity >= threshold);
    public bool HasAtOrAbove(Severity threshold) => Findings.Any(f => f.Severity >= threshold);
}
