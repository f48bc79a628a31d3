using System;
using System.Collections.Generic;

namespace TelvoRix.Core.Model;

public sealed record ScanRequest
{
    /// <summary>
    /// Required, so every initializer must set it; the empty default is never seen through an
    /// initializer.
    /// </summary>
    public required IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Includes { get; init; } = new[] { "**/*" };
    public IReadOnlyList<string> Excludes { get; init; } = DefaultExcludes;
    /// <summary>
    /// 4 * 1024 * 1024 gives 4194304 bytes, which is 4 MiB.
    /// </summary>
    public Int64 MaxFileSizeBytes { get; init; } = 4 * 1024 * 1024;
    /// <summary>
    /// At least 1 even if the processor count comes back lower.
    /// </summary>
    public Int32 Jobs { get; init; } = Math.Max(1, Environment.ProcessorCount);
    public Boolean Offline { get; init; } = true;
    public Boolean UseCache { get; init; } = true;
    public String? CacheDirectory { get; init; }
    public String? BaselinePath { get; init; }
    public String? DiffReference { get; init; }
    public String? PolicyPath { get; init; }
    public String? RulePackPath { get; init; }
    public String? VulnerabilityDatabasePath { get; init; }
    public Boolean ScanSast { get; init; } = true;
    public Boolean ScanSecrets { get; init; } = true;
    public Boolean ScanDependencies { get; init; } = true;
    public Boolean ScanIac { get; init; } = true;
    public Boolean ScanGitHistory { get; init; }
    /// <summary>
    /// Read together with ScanGitHistory, which is off by default.
    /// </summary>
    public Int32 MaxCommits { get; init; } = 200;
    public Boolean EnableAi { get; init; }
    public String? AiProvider { get; init; }
    public Int32 MaxConcurrentScanners { get; init; } = 4;

    /// <summary>
    /// Shared instance, used as the default for every request.
    /// </summary>
    public static IReadOnlyList<String> DefaultExcludes { get; } = new[]
    {
        "**/bin/**", "**/obj/**", "**/artifacts/**", "**/TestResults/**", "**/node_modules/**",
        "**/.git/**", "**/.vs/**", "**/.idea/**", "**/dist/**", "**/build/**", "**/out/**",
        "**/vendor/**", "**/.venv/**", "**/venv/**", "**/__pycache__/**", "**/target/**",
        "**/packages/**", "**/*.min.js", "**/*.min.css", "**/*.map", "**/*.designer.cs",
        "**/*.g.cs", "**/*.generated.cs", "**/.6source/cache/**"
    };
}

public sealed record ScanProgress(String Stage, Int32 Completed, Int32 Total, String? CurrentFile = null)
{
    /// <summary>
    /// Returns 0 when Total is zero or negative, which avoids division by zero, and clamps to 0..1,
    /// so 7 of 4 gives 1 and 3 of 4 gives 0.75.
    /// </summary>
    public Double Fraction => Total <= 0 ? 0 : Math.Clamp(Completed / (Double)Total, 0, 1);
}
