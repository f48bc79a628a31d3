using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Abstractions;

/// <summary>
/// A scanner's output: its findings plus operational diagnostics, so a failing or
/// unavailable scanner never crashes a scan (ADR-0003).
/// </summary>
public sealed record ScannerResult
{
    public ScannerResult(
        IReadOnlyList<Finding> findings,
        IReadOnlyList<ScanDiagnostic> diagnostics,
        IReadOnlyList<DependencyComponent>? components = null)
    {
        Findings = findings;
        Diagnostics = diagnostics;
        // A null component list becomes an empty array so consumers never need a null check.
        Components = components ?? Array.Empty<DependencyComponent>();
    }

    public IReadOnlyList<Finding> Findings { get; }

    public IReadOnlyList<ScanDiagnostic> Diagnostics { get; }

    public IReadOnlyList<DependencyComponent> Components { get; }

    /// <summary>
    /// Shared instance with no findings, diagnostics or components.
    /// </summary>
    public static ScannerResult Empty { get; } = new(Array.Empty<Finding>(), Array.Empty<ScanDiagnostic>());
}
