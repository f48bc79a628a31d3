using System.Text.Json.Serialization;

namespace TelvoRix.Core.Model;

/// <summary>
/// A single security observation produced by a scanner, rule, or vulnerability match.
/// </summary>
public sealed record Finding
{
    /// <summary>Stable identifier of the producing rule, e.g. <c>SS-CRYPTO-001</c>.</summary>
    public required string RuleId { get; init; }

    public required string Title { get; init; }
    public required FindingCategory Category { get; init; }
    /// <summary>
    /// Policy overrides can change the severity used for gating without touching this value.
    /// </summary>
    public required Severity Severity { get; init; }
    public Confidence Confidence { get; init; } = Confidence.Medium;
    public required Location Location { get; init; }
    /// <summary>
    /// Defaults to empty, so output code need not handle null.
    /// </summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Pre-formatted code excerpt for human output; may be redacted later.</summary>
    public string? Snippet { get; init; }

    public string? Remediation { get; init; }
    public IReadOnlyList<string> Cwe { get; init; } = [];
    public IReadOnlyList<string> Owasp { get; init; } = [];
    public IReadOnlyList<string> References { get; init; } = [];
    public IReadOnlyList<string> Tags { get; init; } = [];
    public string? FixDiff { get; init; }

    /// <summary>Populated for SCA findings: the affected package.</summary>
    public string? PackageName { get; init; }

    public string? PackageVersion { get; init; }

    /// <summary>
    /// Stable fingerprint used for baselining and deduplication. Assigned by the scan
    /// orchestrator.
    /// </summary>
    public string Fingerprint { get; init; } = string.Empty;

    /// <summary>
    /// Heuristic score blending severity and confidence. A low-confidence major
    /// finding must not outrank a high-confidence major one.
    /// </summary>
    [JsonIgnore]
    public double RiskScore => Math.Round(((int)Severity + 0.5) * (0.7 + 0.15 * (int)Confidence), 2);

    /// <summary>
    /// Returns a copy, and the original record is left unchanged.
    /// </summary>
    public Finding WithFingerprint(string fingerprint) => this with { Fingerprint = fingerprint };

    public Finding WithSeverity(Severity severity) => this with { Severity = severity };
}
