using TelvoRix.Core.Model;

namespace TelvoRix.Core.Rules;

/// <summary>
/// One versioned YAML rule - the source of truth for detection, remediation and metadata.
/// Every finding references the rule that produced it through its stable {Id}.
/// </summary>
public sealed record RuleDefinition
{
    /// <summary>
    /// Stable key that findings, severity overrides and ignore lists refer to, so renaming it
    /// orphans those references.
    /// </summary>
    public required string Id { get; init; }
    public required string Title { get; init; }
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to Medium, which falls below the default policy gate of High, so a rule that omits
    /// severity reports without failing a build.
    /// </summary>
    public Severity Severity { get; init; } = Severity.Medium;
    public Confidence Confidence { get; init; } = Confidence.Medium;
    public FindingCategory Category { get; init; } = FindingCategory.Sast;

    /// <summary>Language scopes the rule applies to (empty means any file).</summary>
    public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Empty list defaults here and below let callers enumerate metadata without null checks when
    /// the YAML omits a field.
    /// </summary>
    public IReadOnlyList<string> Cwe { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Owasp { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> References { get; init; } = Array.Empty<string>();

    /// <summary>Human remediation guidance (why + what to do).</summary>
    public string? Remediation { get; init; }

    /// <summary>
    /// Mechanical replacement text for the matched line(s), produced by 'six fix'.
    /// Rules without FixText report remediation only and are never auto-modified.
    /// </summary>
    public string? FixText { get; init; }

    /// <summary>
    /// A fresh MatchSpec per instance rather than null, so callers can read Match without a null
    /// check.
    /// </summary>
    public MatchSpec Match { get; init; } = new();

    /// <summary>Glob patterns this rule never matches (e.g. "**/tests/**").</summary>
    public IReadOnlyList<string> ExcludePaths { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Deprecated rules keep their entry so findings that cite this Id still resolve; ReplacedBy
    /// names the successor Id when one exists.
    /// </summary>
    public bool Deprecated { get; init; }
    public string? ReplacedBy { get; init; }

    /// <summary>
    /// Cases the rule must satisfy: must_match / must_not_match snippets, replayed by 'six rule test'.
    /// </summary>
    public IReadOnlyList<RuleTest> Tests { get; init; } = Array.Empty<RuleTest>();

    /// <summary>True when this rule is relevant to the given language scope.</summary>
    public bool AppliesToLanguage(string language)
        => Languages.Count == 0
            || Languages.Any(l => string.Equals(l, language, StringComparison.OrdinalIgnoreCase));
}
