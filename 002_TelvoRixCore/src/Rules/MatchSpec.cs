namespace TelvoRix.Core.Rules;

/// <summary>How a rule finds its issue; which members are read depends on <see cref="Kind"/>.</summary>
public sealed record MatchSpec
{
    public MatchKind Kind { get; init; } = MatchKind.Regex;

    /// <summary>Regex kind: a single pattern, combined with <see cref="Patterns"/>.</summary>
    public string? Pattern { get; init; }
    public IReadOnlyList<string> Patterns { get; init; } = Array.Empty<string>();
    public IReadOnlyList<RuleRegexOption> Flags { get; init; } = Array.Empty<RuleRegexOption>();

    /// <summary>Taint-lite kind: source, sink and sanitizer patterns.</summary>
    public IReadOnlyList<string> Sources { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Sinks { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Sanitizers { get; init; } = Array.Empty<string>();

    /// <summary>Lines after a source that a sink may appear on.</summary>
    public int ScopeLines { get; init; } = 5;

    public IReadOnlyList<ExclusionZone> ExcludeIn { get; init; } = Array.Empty<ExclusionZone>();

    /// <summary>Structured kinds: a path such as "spec.containers[*].image".</summary>
    public string? Path { get; init; }

    /// <summary>Raise when the path has no value instead of when it has one.</summary>
    public bool Missing { get; init; }
    public string? EqualsValue { get; init; }
    public string? NotEqualsValue { get; init; }
}

public enum MatchKind
{
    Regex,
    TaintLite,
    YamlPath,
    JsonPath,
    Manifest,
}

public enum RuleRegexOption
{
    Multiline,
    IgnoreCase,
    Singleline,
    ExplicitCapture,
}

public enum ExclusionZone
{
    Comment,
    String,
    TestFiles,
}
