/*
 * Compiles each non-deprecated rule's regexes once in the constructor. Rules with no languages go
 * into a global list, and the rest are filed under each language they name. Match takes the
 * combined list for a file's language, skips rules excluded by path glob or by the test-path
 * check, and then dispatches on match kind to regex, taint-lite or JSON/YAML path evaluation.
 * Every finding is built by BuildFinding from an offset and a length. Compile and parse problems
 * are queued as diagnostics instead of being thrown.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;

namespace TelvoRix.Core.Engine;

/// <summary>
/// Compiles the rule catalog once and evaluates every rule against a file. The matcher
/// is thread-safe after construction, so one instance serves all scanner workers.
/// </summary>
public sealed class RuleMatcher
{
    /// <summary>
    /// The cap is counted separately inside MatchRegex, MatchTaint and MatchStructured, and it
    /// restarts for each rule on each call.
    /// </summary>
    private const int MaxFindingsPerRulePerFile = 50;

    /// <summary>
    /// Rules with an empty Languages list, appended after the language-specific rules for every
    /// language.
    /// </summary>
    private readonly List<CompiledRule> _global = new();
    /// <summary>
    /// Keys ignore case, so "CSharp" and "csharp" share one list; the same CompiledRule instance
    /// can sit under several languages.
    /// </summary>
    private readonly Dictionary<string, List<CompiledRule>> _byLanguage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lazily filled from Match, which is why RulesForLanguage reads and writes it only under a
    /// lock.
    /// </summary>
    private readonly Dictionary<string, List<CompiledRule>> _combinedCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A concurrent queue because MatchStructured enqueues parse warnings while matching, not just
    /// during construction.
    /// </summary>
    private readonly ConcurrentQueue<ScanDiagnostic> _diagnostics = new();

    public RuleMatcher(IEnumerable<RuleDefinition> rules)
    {
        foreach (RuleDefinition rule in rules)
        {
            // Deprecated rules are dropped before compiling, so their bad patterns raise no
            // diagnostics.
            if (rule.Deprecated)
            {
                continue;
            }

            CompiledRule? compiled = Compile(rule);
            // Compile returns null only for a regex rule with no usable pattern, and it has
            // already queued the reason.
            if (compiled is null)
            {
                continue;
            }

            if (rule.Languages.Count == 0)
            {
                _global.Add(compiled);
                continue;
            }

            // One compiled instance is added to each named language, which is why RuleCount counts
            // distinct instances.
            foreach (string language in rule.Languages)
            {
                if (!_byLanguage.TryGetValue(language, out List<CompiledRule>? list))
                {
                    list = new List<CompiledRule>();
                    _byLanguage[language] = list;
                }

                list.Add(compiled);
            }
        }
    }

    /// <summary>
    /// Returns a snapshot array; diagnostics queued later are not reflected in it.
    /// </summary>
    public IReadOnlyList<ScanDiagnostic> Diagnostics => _diagnostics.ToArray();

    /// <summary>Number of rules that survived compilation.</summary>
    public int RuleCount => _global.Count + _byLanguage.Values.SelectMany(list => list).Distinct().Count();

    /// <summary>
    /// Findings come out in rule order (language-specific rules, then global ones) and, within a
    /// rule, in the order its patterns or sources are listed.
    /// </summary>
    public IReadOnlyList<Finding> Match(SourceFile file, TextContent text)
    {
        List<CompiledRule> rules = RulesForLanguage(file.Language);
        if (rules.Count == 0)
        {
            return Array.Empty<Finding>();
        }

        LexicalMask? mask = null; // built lazily, only when a regex rule actually runs
        var findings = new List<Finding>();
        foreach (CompiledRule compiled in rules)
        {
            if (compiled.ExcludePaths.IsMatch(file.RelativePath))
            {
                continue;
            }

            if (compiled.Rule.Match.ExcludeIn.Contains(ExclusionZone.TestFiles) && IsTestPath(file.RelativePath))
            {
                continue;
            }

            switch (compiled.Rule.Match.Kind)
            {
                // Manifest rules produce no findings in this method.
                case MatchKind.Manifest:
                    break;
                case MatchKind.Regex:
                    // The mask is built on the first regex rule and reused by every later regex
                    // rule for the same file.
                    mask ??= LexicalAnalyzer.Analyze(text.Text, file.Language);
                    MatchRegex(compiled, file, text, mask, findings);
                    break;
                case MatchKind.TaintLite:
                    MatchTaint(compiled, file, text, findings);
                    break;
                case MatchKind.YamlPath:
                case MatchKind.JsonPath:
                    MatchStructured(compiled, file, text, findings);
                    break;
            }
        }

        return findings;
    }

    /// <summary>
    /// Example: "python" with 3 specific and 2 global rules gets a new list of 5, specific first.
    /// With only one side present, the stored list itself is returned, so callers must not modify
    /// it.
    /// </summary>
    private List<CompiledRule> RulesForLanguage(string language)
    {
        lock (_combinedCache)
        {
            if (_combinedCache.TryGetValue(language, out List<CompiledRule>? cached))
            {
                return cached;
            }

            List<CompiledRule> combined;
            if (_byLanguage.TryGetValue(language, out List<CompiledRule>? specific) && _global.Count > 0)
            {
                combined = new List<CompiledRule>(specific.Count + _global.Count);
                combined.AddRange(specific);
                combined.AddRange(_global);
            }
            else
            {
                // An unknown language gets _global itself; a known language with no global rules
                // gets its own specific list.
                combined = specific ?? _global;
            }

            _combinedCache[language] = combined;
            return combined;
        }
    }

    private void MatchRegex(CompiledRule rule, SourceFile file, TextContent text, LexicalMask mask, List<Finding> findings)
    {
        int emitted = 0;
        var linesHit = new HashSet<int>();
        foreach (Regex pattern in rule.Patterns)
        {
            foreach (Match match in pattern.Matches(text.Text))
            {
                if (!match.Success)
                {
                    continue;
                }

                // Only the match start is tested, so a match that begins in code and runs into a
                // comment is kept.
                if (rule.ExcludeInComments && mask.IsInComment(match.Index))
                {
                    continue;
                }

                if (rule.ExcludeInStrings && mask.IsInString(match.Index))
                {
                    continue;
                }

                int line = text.GetLinePosition(match.Index).Line;
                // The set is shared by all patterns of the rule, so when two patterns hit one
                // line, only the earlier pattern's match is reported.
                if (!linesHit.Add(line))
                {
                    continue; // one finding per line per rule
                }

                findings.Add(BuildFinding(rule, file, text, match.Index, match.Length));
                if (++emitted >= MaxFindingsPerRulePerFile)
                {
                    // Returning here stops every remaining pattern of this rule, not just the
                    // current one.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Intra-procedural taint-lite: a matched source on a line marks a window of following
    /// lines; a sink on a tainted line (and no sanitizer on it) raises the finding.
    /// </summary>
    private void MatchTaint(CompiledRule rule, SourceFile file, TextContent text, List<Finding> findings)
    {
        // Without sources or sinks nothing can be raised; an empty sanitizer list simply
        // suppresses nothing.
        if (rule.Sources.Count == 0 || rule.Sinks.Count == 0)
        {
            return;
        }

        int scope = Math.Max(1, rule.Rule.Match.ScopeLines);
        int emitted = 0;
        // Shared across all sources and source matches, so overlapping windows raise a given line
        // once.
        var raisedLines = new HashSet<int>();

        foreach (Regex source in rule.Sources)
        {
            foreach (Match match in source.Matches(text.Text))
            {
                if (!match.Success)
                {
                    continue;
                }

                int sourceLine = text.GetLinePosition(match.Index).Line;
                int end = Math.Min(text.LineCount, sourceLine + scope);
                for (int line = sourceLine; line <= end; line++)
                {
                    int lineStart = text.GetLineStart(line);
                    int lineEnd = text.GetLineEnd(line);
                    if (lineEnd <= lineStart)
                    {
                        continue;
                    }

                    string lineText = text.Text[lineStart..lineEnd];
                    // The sink is tested against the whole line, so a sink that appears before the
                    // source on the same line still counts.
                    if (!rule.Sinks.Any(sink => sink.IsMatch(lineText)))
                    {
                        continue;
                    }

                    if (rule.Sanitizers.Any(sanitizer => sanitizer.IsMatch(lineText)))
                    {
                        continue;
                    }

                    if (!raisedLines.Add(line))
                    {
                        continue;
                    }

                    // The finding spans the entire tainted line rather than the sink match.
                    findings.Add(BuildFinding(rule, file, text, lineStart, lineText.Length));
                    if (++emitted >= MaxFindingsPerRulePerFile)
                    {
                        return;
                    }
                }
            }
        }
    }

    private void MatchStructured(CompiledRule rule, SourceFile file, TextContent text, List<Finding> findings)
    {
        MatchSpec spec = rule.Rule.Match;
        if (string.IsNullOrWhiteSpace(spec.Path))
        {
            return;
        }

        object? document;
        try
        {
            // JSON is used for a JsonPath rule, or for any structured rule on a file whose
            // language is exactly "json" (case-sensitive here, unlike the dictionaries).
            if (spec.Kind == MatchKind.JsonPath || file.Language == "json")
            {
                using JsonDocument doc = JsonDocument.Parse(text.Text, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip,
                    MaxDepth = 64,
                });
                document = doc.RootElement.Clone(); // clone so the value outlives the document
            }
            else
            {
                // YAML errors arrive through the out parameter, not as exceptions, so they are
                // checked explicitly.
                document = YamlDocument.Load(text.Text, out string? yamlError);
                if (yamlError is not null)
                {
                    _diagnostics.Enqueue(ScanDiagnostic.Warning("SIX-YAML-001", "Cannot parse YAML: " + yamlError, file.RelativePath));
                    return;
                }
            }
        }
        catch (JsonException ex)
        {
            // Parsing happens once per structured rule, so a malformed file yields one warning for
            // each such rule applied to it.
            _diagnostics.Enqueue(ScanDiagnostic.Warning("SIX-JSON-001", "Cannot parse JSON: " + ex.Message, file.RelativePath));
            return;
        }

        IReadOnlyList<PathValue> values = StructuredPath.Evaluate(document, spec.Path);
        string keyName = LastSegmentName(spec.Path);
        int keyLine = FindKeyLine(text, keyName);

        // In Missing mode a single finding is raised when no path value exists, and the equality
        // filters are ignored.
        if (spec.Missing)
        {
            if (!values.Any(value => value.Exists))
            {
                findings.Add(BuildFinding(rule, file, text, text.GetLineStart(keyLine), 0));
            }

            return;
        }

        int emitted = 0;
        foreach (PathValue value in values)
        {
            if (!value.Exists)
            {
                continue;
            }

            // When both filters are set, a value must equal EqualsValue and differ from
            // NotEqualsValue.
            if (spec.EqualsValue is not null && !StructuredPath.ValueEquals(value.Value, spec.EqualsValue))
            {
                continue;
            }

            if (spec.NotEqualsValue is not null && StructuredPath.ValueEquals(value.Value, spec.NotEqualsValue))
            {
                continue;
            }

            // Each surviving value adds a finding at the same key line, so several values give
            // findings with identical locations.
            findings.Add(BuildFinding(rule, file, text, text.GetLineStart(keyLine), 0));
            if (++emitted >= MaxFindingsPerRulePerFile)
            {
                return;
            }
        }
    }

    /// <summary>
    /// A zero length gives an empty range at the start position; otherwise the end is one past
    /// the last matched character, as in SARIF.
    /// </summary>
    private Finding BuildFinding(CompiledRule rule, SourceFile file, TextContent text, int index, int length)
    {
        (int line, int column) = text.GetLinePosition(index);
        (int endLine, int endColumn) = length > 0 ? text.GetLinePosition(index + length - 1) : (line, column);
        // Example: a 5-character match starting at column 4 has its last character at column 8, so
        // the exclusive end becomes column 9.
        endColumn += length > 0 ? 1 : 0;

        // The fingerprint's inputs are the rule id, the path and the text of the start line, not
        // the line number.
        RuleDefinition definition = rule.Rule;
        return new Finding
        {
            RuleId = definition.Id,
            Title = definition.Title,
            Category = definition.Category,
            Severity = definition.Severity,
            Confidence = definition.Confidence,
            Location = new Location(file.RelativePath, line, column, endLine, endColumn),
            Message = definition.Message,
            Snippet = text.GetSnippet(line, 240),
            Remediation = definition.Remediation,
            Cwe = definition.Cwe,
            Owasp = definition.Owasp,
            References = definition.References,
            Tags = definition.Tags,
            Fingerprint = Fingerprint.Compute(definition.Id, file.RelativePath, text.GetLine(line)),
        };
    }

    private CompiledRule? Compile(RuleDefinition rule)
    {
        RegexOptions options = RegexOptions.CultureInvariant;
        foreach (RuleRegexOption flag in rule.Match.Flags)
        {
            // Unrecognized flags add nothing; CultureInvariant is set for every rule regardless of
            // flags.
            options |= flag switch
            {
                RuleRegexOption.Multiline => RegexOptions.Multiline,
                RuleRegexOption.IgnoreCase => RegexOptions.IgnoreCase,
                RuleRegexOption.Singleline => RegexOptions.Singleline,
                RuleRegexOption.ExplicitCapture => RegexOptions.ExplicitCapture,
                _ => RegexOptions.None,
            };
        }

        List<Regex> patterns = CompileAll(rule, PatternsOf(rule.Match), options, "pattern");
        List<Regex> sources = CompileAll(rule, rule.Match.Sources, options, "source");
        List<Regex> sinks = CompileAll(rule, rule.Match.Sinks, options, "sink");
        List<Regex> sanitizers = CompileAll(rule, rule.Match.Sanitizers, options, "sanitizer");

        // Only regex rules are rejected for lacking patterns; a taint rule without sources or
        // sinks compiles and then matches nothing.
        if (rule.Match.Kind == MatchKind.Regex && patterns.Count == 0)
        {
            _diagnostics.Enqueue(ScanDiagnostic.Warning("SIX-RULE-001", $"Rule '{rule.Id}' has no compilable pattern and was skipped."));
            return null;
        }

        // The comment and string exclusions are resolved to booleans once here, so matching avoids
        // list lookups.
        return new CompiledRule(
            rule,
            patterns,
            sources,
            sinks,
            sanitizers,
            new GlobMatcher(rule.ExcludePaths, true),
            rule.Match.ExcludeIn.Contains(ExclusionZone.Comment),
            rule.Match.ExcludeIn.Contains(ExclusionZone.String));
    }

    /// <summary>
    /// Blank entries are skipped silently, and invalid ones are dropped with a SIX-RULE-002 warning
    /// while the valid ones are kept.
    /// </summary>
    private List<Regex> CompileAll(RuleDefinition rule, IReadOnlyList<string> patterns, RegexOptions options, string kind)
    {
        var result = new List<Regex>(patterns.Count);
        foreach (string pattern in patterns)
        {
            if (string.IsNullOrWhiteSpace(pattern))
            {
                continue;
            }

            // TryCreate turns an ArgumentException from pattern parsing into false plus the
            // exception message.
            if (SafeRegex.TryCreate(pattern, options, out Regex? regex, out string? error) && regex is not null)
            {
                result.Add(regex);
            }
            else
            {
                _diagnostics.Enqueue(ScanDiagnostic.Warning(
                    "SIX-RULE-002",
                    $"Rule '{rule.Id}' has an invalid {kind} regex: {error}"));
            }
        }

        return result;
    }

    private static List<string> PatternsOf(MatchSpec spec)
    {
        // The single Pattern goes first, ahead of Patterns, which decides which pattern wins a
        // line in MatchRegex.
        var all = new List<string>(spec.Patterns.Count + 1);
        if (!string.IsNullOrWhiteSpace(spec.Pattern))
        {
            all.Add(spec.Pattern);
        }

        all.AddRange(spec.Patterns);
        return all;
    }

    private static string LastSegmentName(string path)
    {
        // Example: "spec.containers[0].image" gives "image" and "a.items[2]" gives "items". A
        // segment starting with a bracket, such as "[0]", is kept whole.
        string last = path.Split('.').LastOrDefault() ?? path;
        int indexOfBracket = last.IndexOf('[', StringComparison.Ordinal);
        return indexOfBracket > 0 ? last[..indexOfBracket] : last;
    }

    /// <summary>Best-effort line of the key a structured finding is anchored to.</summary>
    private static int FindKeyLine(TextContent text, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return 1;
        }

        // Matches an indented key, optionally quoted, followed by a colon at the start of a line.
        // For example, `  "port": 80` matches "port", which covers both JSON and YAML layouts.
        Match match = SafeRegex.Create(@"(?m)^\s*[""']?" + Regex.Escape(key) + @"[""']?\s*:").Match(text.Text);
        return match.Success ? text.GetLinePosition(match.Index).Line : 1;
    }

    private static bool IsTestPath(string relativePath)
    {
        // Lower-casing and slash normalisation make "Src\Tests\A.cs" count as a test path; the
        // leading slash added here lets a root folder such as "tests/x.cs" match too.
        string normalized = "/" + relativePath.Replace('\\', '/').ToLowerInvariant();
        // These are plain substring tests, so "src/test/x.cs", "app.test.js" and "ui.spec.ts" all
        // count as test files.
        return normalized.Contains("/test/", StringComparison.Ordinal)
            || normalized.Contains("/tests/", StringComparison.Ordinal)
            || normalized.Contains(".test.", StringComparison.Ordinal)
            || normalized.Contains(".spec.", StringComparison.Ordinal)
            || normalized.Contains("/__tests__/", StringComparison.Ordinal);
    }

    /// <summary>A rule with its patterns already compiled.</summary>
    private sealed record CompiledRule(
        RuleDefinition Rule,
        IReadOnlyList<Regex> Patterns,
        IReadOnlyList<Regex> Sources,
        IReadOnlyList<Regex> Sinks,
        IReadOnlyList<Regex> Sanitizers,
        GlobMatcher ExcludePaths,
        bool ExcludeInComments,
        bool ExcludeInStrings);
}
