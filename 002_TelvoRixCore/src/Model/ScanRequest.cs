/*
 * Carries the init-only options for one scan run: the root paths, glob filters, a size limit,
 * concurrency settings, which scanner kinds run, and optional cache, baseline, policy, rule-pack
 * and vulnerability-data paths; ScanProgress reports how far a named stage has got.
 */
using System;
using System.Collections.Generic;

namespace TelvoRix.Core.Model;

public sealed record ScanRequest
{
    /// <summary>
    /// Because this is required, every initializer must set it, and its empty-array default is
    /// replaced.
    /// </summary>
    public required IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Includes { get; init; } = new[] { "**/*" };
    public IReadOnlyList<string> Excludes { get; init; } = DefaultExcludes;
    /// <summary>
    /// 4 * 1024 * 1024 = 4,194,304 bytes.
    /// </summary>
    public long MaxFileSizeBytes { get; init; } = 4 * 1024 * 1024;
    /// <summary>
    /// Evaluated per instance, and never below 1.
    /// </summary>
    public int Jobs { get; init; } = Math.Max(1, Environment.ProcessorCount);
    public bool Offline { get; init; } = true;
    public bool UseCache { get; init; } = true;
    public string? CacheDirectory { get; init; }
    public string? BaselinePath { get; init; }
    public string? DiffReference { get; init; }
    public string? PolicyPath { get; init; }
    public string? RulePackPath { get; init; }
    public string? VulnerabilityDatabasePath { get; init; }
    public bool ScanSast { get; init; } = true;
    public bool ScanSecrets { get; init; } = true;
    public bool ScanDependencies { get; init; } = true;
    public bool ScanIac { get; init; } = true;
    public bool ScanGitHistory { get; init; }
    public int MaxCommits { get; init; } = 200;
    public bool EnableAi { get; init; }
    public string? AiProvider { get; init; }
    public int MaxConcurrentScanners { get; init; } = 4;

    /// <summary>
    /// One shared array, used as the Excludes default.
    /// </summary>
    public static IReadOnlyList<string> DefaultExcludes { get; } = new[]
    {
        "**/bin/**", "**/obj/**", "**/artifacts/**", "**/TestResults/**", "**/node_modules/**",
        "**/.git/**", "**/.vs/**", "**/.idea/**", "**/dist/**", "**/build/**", "**/out/**",
        "**/vendor/**", "**/.venv/**", "**/venv/**", "**/__pycache__/**", "**/target/**",
        "**/packages/**", "**/*.min.js", "**/*.min.css", "**/*.map", "**/*.designer.cs",
        "**/*.g.cs", "**/*.generated.cs", "**/.6source/cache/**"
    };
}

public sealed record ScanProgress(string Stage, int Completed, int Total, string? CurrentFile = null)
{
    /// <summary>
    /// A Total of zero or less yields 0 without dividing; otherwise 3 of 12 gives 0.25, and 5 of 4
    /// clamps to 1.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp(Completed / (double)Total, 0, 1);
}
