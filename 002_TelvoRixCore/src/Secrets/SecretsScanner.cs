/*
 * Finds hard-coded credentials in every file not classified as binary or markdown, scanning files
 * in parallel. ScanAsync fans files out to ScanFile. ScanFile reads the text and reuses cached
 * findings keyed by scanner id, path, content hash and rule-pack hash; otherwise it calls ScanText
 * and stores the result. ScanText runs each entry of SecretPatterns.All through the placeholder
 * and validator filters, then a generic credential-assignment regex gated by entropy. Worker
 * threads share concurrent bags for findings and diagnostics, so result order depends on
 * scheduling.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Cache;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Secrets;

public sealed class SecretsScanner : IScanner
{
    private readonly ILogger _logger;

    public SecretsScanner(ILoggerFactory loggerFactory) => _logger = loggerFactory.CreateLogger<SecretsScanner>();

    public string Id => "secrets";
    public string DisplayName => "Secrets";
    public bool IsEnabled(ScanRequest request) => request.ScanSecrets;

    /// <summary>
    /// The cap counts findings from both passes in ScanText together.
    /// </summary>
    private const int MaxFindingsPerFile = 100;

    /// <summary>
    /// The keyword must stand as a whole word and be followed by ':' or '=' and an optional quote.
    /// Group 1 takes at least 8 characters, stopping at whitespace, a quote, a comma, a semicolon
    /// or a closing bracket. For example, api_key = "Ab3xQ9..." captures Ab3xQ9... without the
    /// quote.
    /// </summary>
    private static readonly Regex GenericAssignment = SafeRegex.Create(
        @"(?i)\b(?:password|passwd|pwd|secret|token|api[_\-]?key|apikey|access[_\-]?key|private[_\-]?key|client[_\-]?secret|auth[_\-]?token|credentials?)\b\s*[:=]\s*[""']?([^\s""',;)}\]]{8,})");

    public async Task<ScannerResult> ScanAsync(ScanContext context, CancellationToken cancellationToken)
    {
        var findings = new ConcurrentBag<Finding>();
        var diagnostics = new ConcurrentBag<ScanDiagnostic>();
        var candidates = context.Files.Where(file => file.Language is not ("binary" or "markdown")).ToList();
        var completed = 0;
        // Jobs bounds concurrency, and the token lets cancellation stop the loop.
        await Parallel.ForEachAsync(
            candidates,
            new ParallelOptions { MaxDegreeOfParallelism = context.Request.Jobs, CancellationToken = cancellationToken },
            (file, token) =>
            {
                token.ThrowIfCancellationRequested();
                // Only I/O, access and regex-timeout errors become a per-file warning; any other
                // exception propagates and faults the whole parallel loop.
                try
                {
                    ScanFile(context, file, findings, diagnostics);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or RegexMatchTimeoutException)
                {
                    diagnostics.Add(ScanDiagnostic.Warning("6S-SEC-ERR", $"Secrets scan failed: {exception.Message}", file.RelativePath));
                }

                // Interlocked is needed because lambdas run concurrently. With 120 files, progress
                // is reported at 50, 100 and 120, naming whichever file just finished.
                var done = Interlocked.Increment(ref completed);

                if (done % 50 == 0 || done == candidates.Count)
                {
                    context.Progress?.Report(new ScanProgress("secrets", done, candidates.Count, file.RelativePath));
                }

                return ValueTask.CompletedTask;
            }).ConfigureAwait(false);

        return new ScannerResult(findings.ToArray(), diagnostics.ToArray());
    }

    private void ScanFile(ScanContext context, SourceFile file, ConcurrentBag<Finding> findings, ConcurrentBag<ScanDiagnostic> diagnostics)
    {
        var content = TextContent.TryRead(context.FileSystem, file.AbsolutePath, file.RelativePath, context.Request.MaxFileSizeBytes);

        // A null read skips the file with no finding or diagnostic.
        if (content is null)
        {
            return;
        }

        var hash = ScanCache.ComputeHash(content.Text);

        // The rule-pack hash is part of the key, so changed rules bypass entries cached under the
        // previous rules.
        if (context.Cache?.TryGet(Id, file.RelativePath, hash, context.RulePack.Hash, out var cached) == true)
        {
            foreach (var finding in cached)
            {
                findings.Add(finding);
            }

            return;
        }

        var fileFindings = ScanText(file, content);

        foreach (var finding in fileFindings)
        {
            findings.Add(finding);
        }

        // Set is called for every freshly scanned file, including those with no findings.
        context.Cache?.Set(Id, file.RelativePath, hash, context.RulePack.Hash, fileFindings);
    }

    /// <summary>Scans a single file's text for secrets.</summary>
    public IReadOnlyList<Finding> ScanText(SourceFile file, TextContent text)
    {
        var findings = new List<Finding>();
        var seen = new HashSet<(string RuleId, int Line)>();

        foreach (var pattern in SecretPatterns.All)
        {
            // Patterns are compiled here on each call, so an invalid one logs a warning for every
            // file scanned.
            if (!SafeRegex.TryCreate(pattern.Regex, RegexOptions.CultureInvariant, out var regex, out var error) || regex is null)
            {
                _logger.LogWarning("Secret pattern {Id} failed to compile: {Error}", pattern.Id, error);
                continue;
            }

            foreach (Match match in regex.Matches(text.Text))
            {
                if (!match.Success)
                {
                    continue;
                }

                // Uses the first capture group when it participated, otherwise the whole match, so
                // patterns can isolate the secret from surrounding key names.
                var value = match.Groups.Count > 1 && match.Groups[1].Success ? match.Groups[1].Value : match.Value;

                if (SecretValidators.IsPlaceholder(value))
                {
                    continue;
                }

                if (!SecretValidators.Validate(pattern.Validator, value, match))
                {
                    continue;
                }

                var (line, column) = text.GetLinePosition(match.Index);

                // A second hit of the same rule on the same line is dropped even if its value
                // differs.
                if (!seen.Add((pattern.Id, line)))
                {
                    continue;
                }

                findings.Add(BuildFinding(pattern, file, text, line, column, match.Length, value));

                if (findings.Count >= MaxFindingsPerFile)
                {
                    // Returning here also skips the generic assignment pass.
                    return findings;
                }
            }
        }

        foreach (Match match in GenericAssignment.Matches(text.Text))
        {
            if (!match.Success || match.Groups.Count < 2)
            {
                continue;
            }

            var value = match.Groups[1].Value.Trim();
            var threshold = SecretValidators.EntropyThreshold(value.Length);

            // Values shorter than 16 characters are always dropped here. EntropyThreshold demands
            // 4.3 bits for them, but 15 distinct characters give at most log2(15) ≈ 3.91.
            if (value.Length < 12 || SecretValidators.IsPlaceholder(value) || SecretValidators.ShannonEntropy(value) < threshold)
            {
                continue;
            }

            // Values made only of letters or only of digits are skipped, however random they are.
            if (!value.Any(char.IsDigit) || !value.Any(char.IsLetter))
            {
                continue;
            }

            // The position comes from the captured value, not the keyword, so the column points at
            // the secret itself.
            var (line, column) = text.GetLinePosition(match.Groups[1].Index);

            // Uses its own rule id in the seen set, so a specific pattern on the same line does
            // not suppress this finding.
            if (!seen.Add(("6S-SEC-100", line)))
            {
                continue;
            }

            // The fingerprint takes the line's text rather than its line number, and the snippet
            // has the value redacted from that line.
            findings.Add(new Finding
            {
                RuleId = "6S-SEC-100",
                Title = "Hardcoded credential with high entropy",
                Category = FindingCategory.Secrets,
                Severity = Severity.High,
                Confidence = Confidence.Medium,
                Location = new Location(file.RelativePath, line, column, line, column + value.Length),
                Message = "A high-entropy literal is assigned to a credential-like name. Move it to a secret store.",
                Snippet = Redactor.RedactLine(text.GetLine(line), value),
                Remediation = "Remove the literal, rotate the credential and load it from environment variables or a secrets manager.",
                Cwe = ["CWE-798"],
                Owasp = ["A07:2021"],
                Tags = ["secret", "hardcoded"],
                Fingerprint = Fingerprint.Compute("6S-SEC-100", file.RelativePath, text.GetLine(line))
            });

            if (findings.Count >= MaxFindingsPerFile)
            {
                break;
            }
        }

        return findings;
    }

    /// <summary>
    /// Math.Max keeps the end column at least one past the start for a zero-length match. Tags
    /// merge "secret" with the pattern's keywords.
    /// </summary>
    private static Finding BuildFinding(SecretPattern pattern, SourceFile file, TextContent text, int line, int column, int length, string value)
    {
        var lineText = text.GetLine(line);
        return new Finding
        {
            RuleId = pattern.Id,
            Title = pattern.Name,
            Category = FindingCategory.Secrets,
            Severity = pattern.Severity,
            Confidence = pattern.Confidence,
            Location = new Location(file.RelativePath, line, column, line, column + Math.Max(1, length)),
            Message = $"{pattern.Name} detected. The value is redacted in this report.",
            Snippet = Redactor.RedactLine(lineText, value),
            Remediation = "Revoke and rotate this credential, purge it from history and load it from a secrets manager.",
            Cwe = ["CWE-798"],
            Owasp = ["A07:2021"],
            Tags = ["secret", ..pattern.Keywords],
            References = ["https://cwe.mitre.org/data/definitions/798.html"],
            Fingerprint = Fingerprint.Compute(pattern.Id, file.RelativePath, lineText)
        };
    }
}
