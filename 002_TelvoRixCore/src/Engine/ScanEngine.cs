/*
 * Runs one scan from start to finish. It resolves the scan root, lists the files and can narrow
 * them to a git diff. It then loads the rule pack, the vulnerability and license data and an
 * optional cache, and runs the enabled scanners concurrently over one shared ScanContext. The
 * merged findings are deduplicated, given unique fingerprints, filtered by inline suppressions and
 * then by a baseline, and sorted. A policy is evaluated last, because it needs the finished result
 * and may still add diagnostics.
 */
using System.Globalization;
using System.Threading;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;
using TelvoRix.Core.Policy;
using TelvoRix.Core.Rules;
using TelvoRix.Core.Sca;
using TelvoRix.Core.Secrets;
using TelvoRix.Core.Suppressions;
using TelvoRix.Core.Cache;
using TelvoRix.Core.Iac;
using TelvoRix.Core.Baseline;
using Microsoft.Extensions.Logging;

namespace TelvoRix.Core.Engine;

/// <summary>Deterministic scan engine. Scanners are pluggable; findings are filtered, deduplicated, sorted and fingerprinted.</summary>
public sealed class ScanEngine
{
    private readonly IRuleProvider _ruleProvider;
    private readonly IFileSystem _fileSystem;
    private readonly TimeProvider _timeProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<ScanEngine> _logger;
    /// <summary>
    /// Fixed at construction; each scan filters this list by IScanner.IsEnabled, so one engine can
    /// serve requests that enable different analyses.
    /// </summary>
    private readonly IReadOnlyList<IScanner> _scanners;

    /// <summary>Creates an engine. A null scanner list uses the built-in scanners.</summary>
    public ScanEngine(IRuleProvider ruleProvider, IFileSystem fileSystem, TimeProvider timeProvider, ILoggerFactory loggerFactory, IEnumerable<IScanner>? scanners = null)
    {
        _ruleProvider = ruleProvider;
        _fileSystem = fileSystem;
        _timeProvider = timeProvider;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ScanEngine>();
        // ToList copies the caller's sequence once, so later changes to it do not affect this
        // engine; the built-in scanners share this engine's logger factory.
        _scanners = scanners?.ToList() ?? CreateDefaultScanners();
    }

    /// <summary>Runs the requested analyses.</summary>
    public async Task<ScanResult> ScanAsync(ScanRequest request, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Read from the injected TimeProvider rather than the system clock, so tests can fix both
        // the timestamps and the Duration derived from them.
        var startedUtc = _timeProvider.GetUtcNow();
        var diagnostics = new List<ScanDiagnostic>();
        // Runs before any other work, so a missing or invalid first path fails fast with
        // ScanInputException.
        var rootPath = ResolveRoot(request);

        progress?.Report(new ScanProgress("enumerate", 0, 1));
        var enumeration = new FileEnumerator(_fileSystem, FileEnumerator.DefaultMaxExcludedCount).Enumerate(request, cancellationToken);
        diagnostics.AddRange(enumeration.Diagnostics);

        var files = enumeration.Files;
        if (!string.IsNullOrWhiteSpace(request.DiffReference))
        {
            // Runs before rules and scanners, so every scanner sees only the changed files; a git
            // failure leaves the full list in place.
            files = ApplyDiffFilter(rootPath, request.DiffReference!, files, diagnostics);
        }

        progress?.Report(new ScanProgress("rules", 0, 1));
        var rulePack = await _ruleProvider.LoadAsync(request.RulePackPath, cancellationToken).ConfigureAwait(false);
        // Rule pack problems do not stop the scan; each message becomes a 6S-RULE-001 warning.
        diagnostics.AddRange(rulePack.Diagnostics.Select(message => ScanDiagnostic.Warning("6S-RULE-001", message)));
        var vulnerabilities = string.IsNullOrWhiteSpace(request.VulnerabilityDatabasePath)
            ? VulnerabilityDatabase.LoadEmbedded(_logger)
            : VulnerabilityDatabase.LoadFromFile(_fileSystem, request.VulnerabilityDatabasePath!, _logger);
        var licenses = LicenseDatabase.LoadEmbedded(_logger);
        // Null when caching is off; later steps use ?. and ?? on this value.
        var cache = request.UseCache ? ScanCache.Create(_fileSystem, ResolveCachePath(rootPath, request.CacheDirectory), _logger) : null;
        var metrics = new ScanMetrics();
        var scanContext = new ScanContext
        {
            Request = request,
            Files = files,
            RulePack = rulePack,
            FileSystem = _fileSystem,
            Logger = _logger,
            RootPath = rootPath,
            Time = _timeProvider,
            Vulnerabilities = vulnerabilities,
            Licenses = licenses,
            Cache = cache,
            Metrics = metrics,
            Progress = progress
        };

        // Only the enabled scanners run, and at most MaxConcurrentScanners of them at once;
        // results come back in list order, not completion order.
        var scannerResults = await RunScannersAsync(_scanners.Where(scanner => scanner.IsEnabled(request)).ToList(), scanContext, request.MaxConcurrentScanners, cancellationToken).ConfigureAwait(false);
        // Saved once, after every scanner has finished, so concurrent scanners never race a save;
        // an exception that escapes RunScannersAsync skips the save.
        cache?.Save();

        foreach (var scannerResult in scannerResults)
        {
            diagnostics.AddRange(scannerResult.Diagnostics);
        }

        var findings = scannerResults.SelectMany(result => result.Findings).ToList();
        // Components are merged by Purl ignoring case, and the first occurrence in scanner order
        // wins; the sort then fixes the output order whatever order the scanners finish in.
        var components = scannerResults
            .SelectMany(result => result.Components)
            .GroupBy(component => component.Purl, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(component => component.Ecosystem, StringComparer.Ordinal)
            .ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(component => component.Version, StringComparer.Ordinal)
            .ThenBy(component => component.ManifestPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Deduplication must come first, so that collapsed duplicates do not consume disambiguated
        // fingerprints.
        var processed = AssignUniqueFingerprints(Deduplicate(findings));

        // The scanners' shared text cache is passed in, so files they already read are not read
        // again to find suppression comments.
        var (unsuppressed, suppressedCount) = ApplySuppressions(processed, files, request, diagnostics, scanContext.TextCache);
        if (suppressedCount > 0)
        {
            diagnostics.Add(ScanDiagnostic.Info("6S-SUP-000", $"{suppressedCount} finding(s) suppressed inline."));
        }

        var (visible, baselineSuppressed) = ApplyBaseline(unsuppressed, request);
        if (baselineSuppressed > 0)
        {
            diagnostics.Add(ScanDiagnostic.Info("6S-BASE-000", $"{baselineSuppressed} finding(s) accepted by the baseline."));
        }

        var finishedUtc = _timeProvider.GetUtcNow();
        // FilesDiscovered and the language counts come from the diff-filtered list, and the
        // severity counts come only from findings that survived suppression and the baseline.
        var statistics = BuildStatistics(files, enumeration, metrics, rulePack, cache, visible, finishedUtc - startedUtc);

        var result = new ScanResult
        {
            Findings = visible,
            Diagnostics = [],
            Statistics = statistics,
            RulePack = rulePack.ToInfo(),
            Components = components,
            StartedUtc = startedUtc,
            FinishedUtc = finishedUtc,
            ScannedRoots = [.. request.Paths],
            ToolVersion = CoreInfo.Version
        };

        // The count passed in is every visible finding after suppression and baseline;
        // EvaluatePolicy subtracts those of ignored rules.
        var policy = EvaluatePolicy(request, rootPath, result, visible.Count, diagnostics);
        // Diagnostics are ordered by severity and then by code, so the output is deterministic.
        // Within the same severity and code, insertion order is kept.
        return result with { Policy = policy, Diagnostics = [.. diagnostics
            .OrderBy(d => d.Severity)
            .ThenBy(d => d.Code, StringComparer.Ordinal)] };
    }

    private static IReadOnlyList<IScanner> CreateDefaultScannersFor(ILoggerFactory loggerFactory)
    {
        // The built-in set of five scanners, used when the constructor gets no scanner list.
        return [
            new SastScanner(loggerFactory),
            new SecretsScanner(loggerFactory),
            new ScaScanner(loggerFactory),
            new IacScanner(loggerFactory),
            new GitHistoryScanner(loggerFactory)
        ];
    }

    private IReadOnlyList<IScanner> CreateDefaultScanners() => CreateDefaultScannersFor(_loggerFactory);

    private static async Task<IReadOnlyList<ScannerResult>> RunScannersAsync(IReadOnlyList<IScanner> scanners, ScanContext context, int maxConcurrency, CancellationToken cancellationToken)
    {
        // Math.Max makes zero or negative limits run the scanners one at a time; the using
        // disposes the semaphore only after WhenAll has awaited every task.
        using var gate = new SemaphoreSlim(Math.Max(1, maxConcurrency));
        return await Task.WhenAll(scanners.Select(async scanner =>
        {
            // WaitAsync sits outside the try, so a cancelled wait never reaches the finally and
            // never releases a slot it did not take.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await scanner.ScanAsync(context, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so WhenAll faults and the whole scan stops, instead of
                // a cancellation being reported as one failed scanner.
                throw;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or FormatException)
            {
                // Only these four exception types are turned into an error diagnostic with no
                // findings, letting the other scanners finish; any other exception propagates and
                // ends the scan.
                return new ScannerResult([], [ScanDiagnostic.Error("6S-ENG-001", scanner.DisplayName + " scanner failed: " + ex.Message)]);
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    private string ResolveRoot(ScanRequest request)
    {
        if (request.Paths.Count == 0)
        {
            throw new ScanInputException("At least one path is required.");
        }

        string root;
        try
        {
            // Only the first path fixes the root; it is used for diff, cache and policy lookups.
            root = _fileSystem.GetFullPath(request.Paths[0]);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            throw new ScanInputException($"Invalid path '{request.Paths[0]}': {ex.Message}", ex);
        }

        if (_fileSystem.FileExists(root))
        {
            // A file path scans from its parent directory; a null parent falls back to the
            // process's current directory.
            return Path.GetDirectoryName(root) ?? Directory.GetCurrentDirectory();
        }

        if (!_fileSystem.DirectoryExists(root))
        {
            throw new ScanInputException("Path does not exist: " + request.Paths[0]);
        }

        return root;
    }

    private IReadOnlyList<SourceFile> ApplyDiffFilter(string rootPath, string gitRef, IReadOnlyList<SourceFile> files, List<ScanDiagnostic> diagnostics)
    {
        // The diff is computed in the root directory; on failure the out value carries the reason
        // and the result is not used.
        var changed = GitRunner.DiffNames(rootPath, gitRef, out var failure);
        if (failure is not null)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-GIT-010", "Diff filter ignored: " + failure));
            return files;
        }

        var changedSet = new HashSet<string>(changed, StringComparer.OrdinalIgnoreCase);
        // Relative paths are normalized before a case-insensitive lookup, so separator or case
        // differences between git output and the enumerator still match.
        var filtered = files.Where(file => changedSet.Contains(PathGuard.NormalizeRelative(file.RelativePath))).ToList();
        diagnostics.Add(ScanDiagnostic.Info("6S-GIT-011", $"Diff scan: {filtered.Count} changed file(s) since '{gitRef}'."));
        return filtered;
    }

    private string ResolveCachePath(string rootPath, string? cacheDirectory)
    {
        // Without an explicit directory the cache lives under the root's config directory in
        // cache; an explicit directory is used as given.
        var directory = string.IsNullOrWhiteSpace(cacheDirectory) ? Path.Combine(rootPath, CoreInfo.ConfigDirectory, "cache") : cacheDirectory!;
        return Path.Combine(directory, "scan-cache.json");
    }

    private static List<Finding> Deduplicate(IEnumerable<Finding> findings)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<Finding>();
        foreach (var finding in findings)
        {
            // The key is rule, file, start line, start column and package. Two findings differing only
            // in message or end position collapse, and the first one seen wins.
            var key = string.Join('|', finding.RuleId, finding.Location.File, finding.Location.StartLine.ToString(CultureInfo.InvariantCulture), finding.Location.StartColumn.ToString(CultureInfo.InvariantCulture), finding.PackageName, finding.PackageVersion);
            if (seen.Add(key))
            {
                result.Add(finding);
            }
        }

        return result;
    }

    /// <summary>
    /// Guarantees one stable fingerprint per finding. Findings that share a fingerprint
    /// are split deterministically: the first by source position keeps the bare fingerprint,
    /// the others get a position-derived suffix.
    /// </summary>
    private static List<Finding> AssignUniqueFingerprints(IEnumerable<Finding> findings)
    {
        // Reuses the list when given one, avoiding a copy; findings without a fingerprint are left
        // unchanged.
        var list = findings as List<Finding> ?? findings.ToList();
        var allocated = new HashSet<string>(StringComparer.Ordinal);
        var groups = new Dictionary<string, List<Finding>>(StringComparer.Ordinal);

        foreach (var finding in list)
        {
            if (string.IsNullOrEmpty(finding.Fingerprint))
            {
                continue;
            }

            if (!groups.TryGetValue(finding.Fingerprint, out var members))
            {
                groups[finding.Fingerprint] = members = [];
            }

            members.Add(finding);
        }

        Dictionary<Finding, string>? replacements = null;
        foreach (var (fingerprint, members) in groups)
        {
            if (members.Count == 1)
            {
                // A fingerprint held by a single finding is reserved, so a generated suffix for
                // another group retries instead of reusing it.
                allocated.Add(fingerprint);
                continue;
            }

            // Deterministic assignment: stable source positions determine which variants get the bare fingerprint.
            var ordered = members
                .OrderBy(finding => finding.Location.StartLine)
                .ThenBy(finding => finding.Location.StartColumn)
                .ToList();
            allocated.Add(fingerprint);
            for (var index = 1; index < ordered.Count; index++)
            {
                var candidate = Fingerprint.Disambiguate(fingerprint, index);
                var counter = 1;
                while (!allocated.Add(candidate))
                {
                    // On a collision the index jumps in steps of 1000: index 1 tries 1, then 1001,
                    // then 2001, until an unused value is found.
                    candidate = Fingerprint.Disambiguate(fingerprint, index + counter++ * 1000);
                }

                // Reference identity keys each finding object, so two findings with equal values
                // still get separate replacements.
                replacements ??= new Dictionary<Finding, string>(ReferenceEqualityComparer.Instance);
                replacements[ordered[index]] = candidate;
            }
        }

        if (replacements is null)
        {
            return list;
        }

        // The original order is kept; only fingerprints change, and sorting happens later in
        // ApplyBaseline.
        var result = new List<Finding>(list.Count);
        foreach (var finding in list)
        {
            result.Add(replacements.TryGetValue(finding, out var newFingerprint) ? finding.WithFingerprint(newFingerprint) : finding);
        }

        return result;
    }

    private (List<Finding> Visible, int Suppressed) ApplySuppressions(List<Finding> findings, IReadOnlyList<SourceFile> files, ScanRequest request, List<ScanDiagnostic> diagnostics, IReadOnlyDictionary<string, TextContent> texts)
    {
        var kept = new List<Finding>();
        var suppressedCount = 0;
        // Today's UTC date comes from the TimeProvider, and the parser uses it to mark
        // suppressions as expired.
        var today = DateOnly.FromDateTime(_timeProvider.GetUtcNow().UtcDateTime);
        var filesByPath = files.ToDictionary(file => file.RelativePath, StringComparer.Ordinal);
        // Paths are matched exactly, so files whose names differ only in case keep their own
        // suppressions. Findings whose file is not among the scanned files, or cannot be read,
        // are kept unsuppressed.
        foreach (var group in findings.GroupBy(finding => finding.Location.File, StringComparer.Ordinal))
        {
            if (!filesByPath.TryGetValue(group.Key, out var file))
            {
                kept.AddRange(group);
                continue;
            }

            var content = texts.TryGetValue(file.RelativePath, out var cached)
                ? cached
                : TextContent.TryRead(_fileSystem, file.AbsolutePath, file.RelativePath, request.MaxFileSizeBytes);
            if (content is null)
            {
                kept.AddRange(group);
                continue;
            }

            var suppressions = SuppressionParser.Parse(content, today);
            foreach (var finding in group)
            {
                if (SuppressionParser.IsSuppressed(suppressions, finding, out var reason))
                {
                    suppressedCount++;
                    diagnostics.Add(ScanDiagnostic.Info("6S-SUP-001", "Suppressed " + finding.RuleId + (reason is null ? string.Empty : " (" + reason + ")"), finding.Location.File, finding.Location.StartLine));
                    continue;
                }

                // An expired suppression no longer hides the finding, but it warns with the expiry
                // date so it can be renewed or removed.
                var expired = suppressions.FirstOrDefault(suppression => suppression.Expired && suppression.Matches(finding));
                if (expired is not null)
                {
                    diagnostics.Add(ScanDiagnostic.Warning("6S-SUP-002", $"Suppression for {finding.RuleId} expired on {expired.Expires:yyyy-MM-dd}.", finding.Location.File, finding.Location.StartLine));
                }

                kept.Add(finding);
            }
        }

        return (kept, suppressedCount);
    }

    private (List<Finding> Visible, int Suppressed) ApplyBaseline(List<Finding> findings, ScanRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.BaselinePath))
        {
            return (Sorted(findings), 0);
        }

        // The baseline path is made absolute with Path.GetFullPath, so a relative path resolves
        // against the process's current directory, not the scan root.
        var baseline = Baseline.Baseline.Load(_fileSystem, Path.GetFullPath(request.BaselinePath!), _logger, _timeProvider);
        var visible = new List<Finding>();
        var suppressed = 0;
        foreach (var finding in findings)
        {
            // Matching is by fingerprint alone, which is why fingerprints were made unique before
            // this step.
            if (baseline.Contains(finding.Fingerprint))
            {
                suppressed++;
            }
            else
            {
                visible.Add(finding);
            }
        }

        return (Sorted(visible), suppressed);
    }

    private static List<Finding> Sorted(IEnumerable<Finding> findings)
    {
        // Ordinal comparisons make the order the same on every culture and platform.
        return findings
            .OrderBy(finding => finding.Location.File, StringComparer.Ordinal)
            .ThenBy(finding => finding.Location.StartLine)
            .ThenBy(finding => finding.Location.StartColumn)
            .ThenBy(finding => finding.RuleId, StringComparer.Ordinal)
            .ToList();
    }

    private static ScanStatistics BuildStatistics(IReadOnlyList<SourceFile> files, EnumerateResult enumeration, ScanMetrics metrics, RulePack rulePack, ScanCache? cache, IReadOnlyList<Finding> findings, TimeSpan duration)
    {
        // A floor of one millisecond avoids division by zero: 5000 lines scanned in a zero
        // duration report 5,000,000 lines per second.
        var durationSeconds = Math.Max(duration.TotalSeconds, 0.001);
        return new ScanStatistics
        {
            FilesDiscovered = files.Count,
            FilesScanned = metrics.Files,
            FilesSkipped = enumeration.Skipped,
            FilesExcluded = enumeration.ExcludedFiles,
            DirectoriesExcluded = enumeration.ExcludedDirectories,
            FilesExcludedIsApproximate = enumeration.ExcludedIsApproximate,
            BytesScanned = metrics.Bytes,
            RulesEvaluated = rulePack.Rules.Count,
            CacheHits = cache?.Hits ?? 0,
            Duration = duration,
            FindingsBySeverity = findings.GroupBy(finding => finding.Severity).ToDictionary(group => group.Key, group => group.Count()),
            FilesByLanguage = files.GroupBy(file => file.Language, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase),
            LinesPerSecond = metrics.Lines / durationSeconds
        };
    }

    private PolicyEvaluation EvaluatePolicy(ScanRequest request, string rootPath, ScanResult result, int newFindings, List<ScanDiagnostic> diagnostics)
    {
        var policyPath = request.PolicyPath;
        if (string.IsNullOrWhiteSpace(policyPath))
        {
            // With no explicit policy path, policy.yml in the root's config directory is used if
            // it exists.
            var candidate = Path.Combine(rootPath, CoreInfo.ConfigDirectory, "policy.yml");
            if (_fileSystem.FileExists(candidate))
            {
                policyPath = candidate;
            }
        }

        // A missing file, whether explicit or default, returns NotEvaluated without adding a
        // diagnostic.
        if (string.IsNullOrWhiteSpace(policyPath) || !_fileSystem.FileExists(policyPath))
        {
            return PolicyEvaluation.NotEvaluated;
        }

        try
        {
            var policy = PolicyDocument.Load(_fileSystem, policyPath!, out var error);
            if (error is not null)
            {
                // An unparsable policy is a warning and not a failure, so the scan result is still
                // returned.
                diagnostics.Add(ScanDiagnostic.Warning("6S-POL-001", "Invalid policy file: " + error, policyPath));
                return PolicyEvaluation.NotEvaluated;
            }

            // The new findings are the result's findings; those of ignored rules are not counted.
            var ignored = result.Findings.Count(finding => policy.IgnoreRules.Contains(finding.RuleId, StringComparer.OrdinalIgnoreCase));
            // For example, 7 visible findings of which 2 belong to ignored rules give PolicyEngine
            // a new-finding count of 5.
            return PolicyEngine.Evaluate(policy, result, newFindings - ignored, policyPath!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures become a 6S-POL-002 warning; exception types other than these two
            // propagate out of the scan.
            diagnostics.Add(ScanDiagnostic.Warning("6S-POL-002", "Cannot read policy: " + ex.Message, policyPath));
            return PolicyEvaluation.NotEvaluated;
        }
    }
}
