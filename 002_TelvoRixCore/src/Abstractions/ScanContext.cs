using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Cache;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;
using TelvoRix.Core.Sca;

namespace TelvoRix.Core.Abstractions;

/// <summary>
/// Immutable input to a scan: the request, the inventoried files, and the
/// abstractions scanners may use. Scanners must not perform I/O (ADR-0003); file
/// access goes through this context.
/// </summary>
public sealed class ScanContext
{
    public required ScanRequest Request { get; init; }

    public required IReadOnlyList<SourceFile> Files { get; init; }

    public required RulePack RulePack { get; init; }

    public required IFileSystem FileSystem { get; init; }

    public required ILogger Logger { get; init; }

    /// <summary>Normalized absolute root that <see cref="Files"/> are relative to.</summary>
    public required string RootPath { get; init; }

    /// <summary>Clock for scanners that emit time-based findings; supplied by the host for determinism.</summary>
    public required TimeProvider Time { get; init; }

    /// <summary>OSV advisories matched against dependency manifests; empty for the offline default.</summary>
    public required VulnerabilityDatabase Vulnerabilities { get; init; }

    /// <summary>Package license policy database; empty for the offline default.</summary>
    public required LicenseDatabase Licenses { get; init; }

    /// <summary>
    /// Opt-in per-file result cache. Set for <c>scan --incremental</c>; null for full
    /// and diff scans (cache misses never affect findings, only whether work repeats).
    /// </summary>
    public ScanCache? Cache { get; init; }

    /// <summary>
    /// Thread-safe metrics the pipeline writes (scanner durations, load counts).
    /// </summary>
    public ScanMetrics Metrics { get; init; }

    /// <summary>
    /// Optional non-blocking progress observer: the pipeline reports per-scanner
    /// completion; long scanners may report per-file over the files THEY owned. Null
    /// (the default) reports nothing. Observer exceptions are swallowed.
    /// </summary>
    public IProgress<ScanProgress>? Progress { get; init; }

    /// <summary>
    /// Per-file text memo, keyed by the exact relative path: scanner 1's
    /// read serves scanners 2..11 with zero disk reads. Text only; oversized and failed
    /// reads are not memoized (the first reader accounts the diagnostic). This is a
    /// time/memory cache beside the persisted ScanCache result cache.
    /// </summary>
    public ConcurrentDictionary<string, TextContent> TextCache { get; } =
        new(StringComparer.Ordinal);

    /// <summary>The files whose <see cref="SourceFile.Language"/> is one of <paramref name="languages"/>.</summary>
    public IReadOnlyList<SourceFile> FilesWithLanguage(params string[] languages)
    {
        // No languages means no filter: the full file list is returned as is, not a copy.
        if (languages.Length == 0)
        {
            return Files;
        }

        // Language matching ignores case, so "CSharp" and "csharp" select the same files.
        var set = new HashSet<string>(languages, StringComparer.OrdinalIgnoreCase);
        return Files.Where(file => set.Contains(file.Language)).ToList();
    }

    /// <summary>The files whose language starts with <paramref name="prefix"/> (e.g. "bicep").</summary>
    public IReadOnlyList<SourceFile> FilesWithLanguagePrefix(string prefix) =>
        Files.Where(file => file.Language.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
}
