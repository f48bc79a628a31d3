/*
 * Runs the rule pack over every source file in parallel and gathers findings and diagnostics into
 * thread-safe bags. Each file is read as text, recorded in metrics, then either served from the
 * scan cache or matched and written back to it. The cache key combines scanner id, path, content
 * hash and rule-pack hash. Files with findings keep their text in the shared text cache, and
 * progress is reported from the finally block.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Cache;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Engine;

/// <summary>
/// The native rule-based source-code analysis (SAST) scanner.
/// </summary>
public sealed class SastScanner : IScanner
{
    private readonly ILogger _logger;

    /// <summary>Creates the scanner.</summary>
    public SastScanner(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<SastScanner>();
    }

    /// <inheritdoc />
    public string Id => "sast";

    /// <inheritdoc />
    public string DisplayName => "SAST";

    /// <inheritdoc />
    public bool IsEnabled(ScanRequest request) => request.ScanSast;

    /// <inheritdoc />
    public async Task<ScannerResult> ScanAsync(ScanContext context, CancellationToken cancellationToken)
    {
        // One matcher serves all workers; its own diagnostics are read only after every file has
        // finished.
        var matcher = new RuleMatcher(context.RulePack.Rules);
        var findings = new ConcurrentBag<Finding>();
        var diagnostics = new ConcurrentBag<ScanDiagnostic>();

        // The list is materialised so its count can serve as the progress total and the empty
        // check.
        var files = context.Files.Where(static f => f.IsSourceCode).ToList();
        var completed = 0;

        await Parallel.ForEachAsync(
            files,
            new ParallelOptions { MaxDegreeOfParallelism = context.Request.Jobs, CancellationToken = cancellationToken },
            (file, token) =>
            {
                // A cancelled token stops each remaining file before any read.
                token.ThrowIfCancellationRequested();
                try
                {
                    var text = TextContent.TryRead(context.FileSystem, file.AbsolutePath, file.RelativePath, context.Request.MaxFileSizeBytes);
                    if (text is null)
                    {
                        diagnostics.Add(ScanDiagnostic.Info("6S-SAST-001", "File skipped (binary or unreadable).", file.RelativePath));
                        return ValueTask.CompletedTask;
                    }

                    context.Metrics?.AddFile(file.SizeBytes, text.LineCount);
                    var cache = context.Cache;
                    string? hash = null;
                    if (cache is not null)
                    {
                        // The hash is computed only when a cache exists, which is why hash! below
                        // holds: cache?.Set does nothing when cache is null.
                        hash = ScanCache.ComputeHash(text.Text);
                        if (cache.TryGet(Id, file.RelativePath, hash, context.RulePack.Hash, out var cached))
                        {
                            foreach (var finding in cached) findings.Add(finding);
                            return ValueTask.CompletedTask;
                        }
                    }

                    var fileFindings = matcher.Match(file, text);
                    foreach (var finding in fileFindings) findings.Add(finding);

                    // Text is kept only for files with findings, keyed by relative path, in a
                    // cache shared across workers.
                    if (fileFindings.Count > 0) context.TextCache[file.RelativePath] = text;

                    cache?.Set(Id, file.RelativePath, hash!, context.RulePack.Hash, fileFindings);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only I/O and access errors become a per-file warning; any other exception,
                    // including cancellation, escapes Parallel.ForEachAsync and ends the scan.
                    diagnostics.Add(ScanDiagnostic.Warning("6S-SAST-002", $"Cannot scan file: {ex.Message}", file.RelativePath));
                }
                finally
                {
                    // Skipped, failed and cached files are counted here too, including the early
                    // returns, so progress reaches the total.
                    var done = Interlocked.Increment(ref completed);
                    // Reports every 100th file and the last one, e.g. 250 files report at 100 and
                    // 200, plus 250.
                    if (done % 100 == 0 || done == files.Count)
                    {
                        context.Progress?.Report(new ScanProgress(Id, done, files.Count, file.RelativePath));
                    }
                }

                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

        // Rule-level diagnostics from matching are appended after the per-file ones.
        foreach (var diagnostic in matcher.Diagnostics)
        {
            diagnostics.Add(diagnostic);
        }

        if (files.Count == 0)
        {
            _logger.LogDebug("No source files matched the configured includes.");
        }

        // Both bags are snapshotted into arrays whose order follows completion rather than file
        // order.
        return new ScannerResult(findings.ToArray(), diagnostics.ToArray(), null);
    }
}
