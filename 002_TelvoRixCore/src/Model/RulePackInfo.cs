using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.Serialization;

namespace TelvoRix.Core.Model;

/// <summary>Metadata for a verified rule plugin.</summary>
public sealed record RulePackInfo(
    string Name,
    string Version,
    string Hash,
    bool Signed,
    string Source,
    int RuleCount)
{
    /// <summary>Placeholder used when no rule pack is loaded.</summary>
    public static RulePackInfo Empty { get; } = new("none", "0.0.0", string.Empty, false, "none", 0);
}

/// <summary>A single governance-policy violation.</summary>
public sealed record PolicyFailure(string Rule, string Message);

/// <summary>Outcome of evaluating a YAML governance policy.</summary>
public sealed record PolicyEvaluation(
    bool Passed,
    IReadOnlyList<PolicyFailure> Failures,
    string? PolicyPath)
{
    /// <summary>A passing evaluation used when no policy exists.</summary>
    public static PolicyEvaluation NotEvaluated { get; } = new(true, Array.Empty<PolicyFailure>(), null);
}

/// <summary>Operational statistics for a scan run.</summary>
public sealed record ScanStatistics
{
    /// <summary>
    /// These counts are independent init values; nothing in this record requires FilesScanned plus
    /// FilesSkipped to equal FilesDiscovered.
    /// </summary>
    public int FilesDiscovered { get; init; }
    public int FilesScanned { get; init; }
    public int FilesSkipped { get; init; }

    /// <summary>
    /// Files excluded by the language detector (unsupported extensions). An
    /// approximation when <see cref="FilesExcludedIsApproximate"/> is true.
    /// </summary>
    public int FilesExcluded { get; init; }

    /// <summary>
    /// Directories pruned during the file-tree walk (build outputs, dependency
    /// caches, VCS metadata, etc.). Complement of <see cref="FilesExcluded"/>.
    /// </summary>
    public int DirectoriesExcluded { get; init; }

    /// <summary>
    /// True when <see cref="FilesExcluded"/> is an estimate rather than an exact count.
    /// </summary>
    public bool FilesExcludedIsApproximate { get; init; }

    /// <summary>
    /// Held as long because a total byte count across many files can exceed the int range.
    /// </summary>
    public long BytesScanned { get; init; }
    public int RulesEvaluated { get; init; }
    public int CacheHits { get; init; }
    /// <summary>
    /// Defaults to TimeSpan.Zero when not set.
    /// </summary>
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Both dictionaries default to empty instances, so a record built without them still
    /// enumerates as having no entries.
    /// </summary>
    public IReadOnlyDictionary<Severity, int> FindingsBySeverity { get; init; } = new Dictionary<Severity, int>();
    public IReadOnlyDictionary<string, int> FilesByLanguage { get; init; } = new Dictionary<string, int>();
    /// <summary>
    /// This rate is stored as given, not computed from Duration here, so it stays fixed when
    /// Duration changes in a with-expression.
    /// </summary>
    public double LinesPerSecond { get; init; }
}
