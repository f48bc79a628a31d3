/*
 * Scans the repository's git log for secrets. After confirming git is available, it reads patch
 * lines up to the request's commit limit, compiles each secret pattern once, and tests every
 * surviving pattern against each line. A match is kept only when its extracted value is not a
 * placeholder and passes the pattern's validator. It is kept only once per pattern, file, line and
 * commit. Missing git or a log error yields one warning and no findings. All work runs
 * synchronously and is returned as a completed task.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;
using TelvoRix.Core.Secrets;

namespace TelvoRix.Core.Engine;

/// <summary>
/// Looks backwards in time. A key committed three years ago is still a live key if
/// nobody rewrote history, and it never appears in a checkout. Only ADDED lines are
/// reported: a removed secret is exactly what triage would otherwise re-litigate.
/// </summary>
public sealed class GitHistoryScanner : IScanner
{
    /// <summary>
    /// The cap is tested before each line, so one line matching several patterns can carry the
    /// total past 500.
    /// </summary>
    private const int MaxFindings = 500;
    private readonly ILogger _logger;

    public GitHistoryScanner(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<GitHistoryScanner>();
    }

    public string Id => "git-history";

    public string DisplayName => "Git history";

    public bool IsEnabled(ScanRequest request) => request.ScanGitHistory;

    public Task<ScannerResult> ScanAsync(ScanContext context, CancellationToken cancellationToken)
    {
        var diagnostics = new ConcurrentBag<ScanDiagnostic>();
        var findings = new ConcurrentBag<Finding>();

        if (!GitRunner.IsAvailable(context.RootPath))
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-GIT-001", "git is not available; history scan skipped."));
            return Task.FromResult(new ScannerResult([], diagnostics.ToArray()));
        }

        // A non-null error means the lines are not used, and the failure text becomes the warning.
        var lines = GitRunner.LogPatch(context.RootPath, context.Request.MaxCommits, cancellationToken, out var error);
        if (error is not null)
        {
            diagnostics.Add(ScanDiagnostic.Warning("6S-GIT-002", $"History scan failed: {error}"));
            return Task.FromResult(new ScannerResult([], diagnostics.ToArray()));
        }

        // Keys combine pattern, file, line and commit, so a line matched by two patterns yields
        // one finding per pattern.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        // SafeRegex's error output is discarded, so a pattern that fails to compile is dropped
        // without a diagnostic.
        var patterns = SecretPatterns.All
            .Select(pattern => (pattern, regex: SafeRegex.TryCreate(pattern.Regex, RegexOptions.CultureInvariant, out var compiled, out _) ? compiled : null))
            .Where(entry => entry.regex is not null)
            .ToList();

        foreach (GitPatchLine line in lines)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (findings.Count >= MaxFindings)
            {
                diagnostics.Add(ScanDiagnostic.Info("6S-GIT-003", $"History findings capped at {MaxFindings}."));
                break;
            }

            foreach (var (pattern, regex) in patterns)
            {
                // The null-forgiving operator holds because the Where above removed entries
                // without a regex. Only the first match of each pattern on a line is used.
                Match match = regex!.Match(line.Content);
                if (!match.Success) continue;

                // When the pattern's first capture group matched, that group is the secret;
                // otherwise the whole match is. This keeps surrounding key text out of the value
                // that is validated and redacted.
                var secret = match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;
                if (SecretValidators.IsPlaceholder(secret) || !SecretValidators.Validate(pattern.Validator, secret, match)) continue;

                var key = $"{pattern.Id}|{line.File}|{line.Line}|{line.Commit}";
                if (!seen.Add(key)) continue;

                // Commit ids longer than eight characters are cut to their first eight; shorter
                // ones are used whole.
                var shortCommit = line.Commit.Length > 8 ? line.Commit[..8] : line.Commit;
                // Line numbers below 1 are clamped to 1, and columns are always 1. The short
                // commit is appended to the fingerprint evidence, so the same line added in two
                // commits gets two fingerprints.
                findings.Add(new Finding
                {
                    RuleId = pattern.Id,
                    Title = $"{pattern.Name} in git history",
                    Category = FindingCategory.Secrets,
                    Severity = pattern.Severity,
                    Confidence = Confidence.Medium,
                    Location = new Location(line.File, Math.Max(1, line.Line), 1, Math.Max(1, line.Line), 1),
                    Message = $"Commit {shortCommit} added this value. Removing it from the working tree does not remove it from history.",
                    Snippet = Redactor.RedactLine(line.Content, secret),
                    Remediation = "Rotate the credential, then rewrite history (git filter-repo) or treat the secret as permanently compromised.",
                    Cwe = ["CWE-798"],
                    Owasp = ["A07:2021"],
                    Tags = ["secret", "git-history", shortCommit],
                    Fingerprint = Fingerprint.Compute(pattern.Id, line.File, line.Content + "|" + shortCommit),
                });
            }
        }

        // The count covers all returned patch lines, including any left unread after the findings
        // cap stopped the loop.
        _logger.LogInformation("History scan inspected {Count} added lines.", lines.Count);
        return Task.FromResult(new ScannerResult(findings.ToArray(), diagnostics.ToArray()));
    }
}
