using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>Controls how a report is rendered. <see cref="Deterministic" /> is the default so report bytes
/// are reproducible; pass <see langword="false" /> to embed the caller-supplied wall-clock time instead.</summary>
public sealed record ReportOptions
{
    /// <summary>Short display title embedded in report metadata.</summary>
    public string Title { get; init; } = "6Source scan report";

    /// <summary>Base file name and logical identity for generated artifacts (without extension).</summary>
    public string BaseName { get; init; } = "telvorix-report";

    /// <summary>When <see langword="true" />, use fixed timestamps, stable ordering, and content-derived identifiers.</summary>
    public bool Deterministic { get; init; } = true;

    /// <summary>When <see langword="true" />, embed redacted source snippets in formats that support them.</summary>
    public bool IncludeSnippets { get; init; } = true;

    /// <summary>Web-safe base URI for the repository root used to build stable per-finding report links.</summary>
    public string? RepositoryRoot { get; init; }

    /// <summary>Wall-clock timestamp recorded in the report when <see cref="Deterministic" /> is <see langword="false" />.</summary>
    public DateTimeOffset? GeneratedAt { get; init; }

    /// <summary>The timestamp recorded in the report: fixed when deterministic, otherwise
    /// <see cref="GeneratedAt" /> or the current wall-clock time.</summary>
    public DateTimeOffset EffectiveTimestamp => Deterministic ? ReportFormat.FixedTimestamp : GeneratedAt ?? DateTimeOffset.UtcNow;
}
