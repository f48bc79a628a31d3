/*
 * Checks every rule in a pack against its authoring requirements and returns one id-prefixed
 * message per violation, so one rule can yield several issues. Each rule is checked independently,
 * and the regex patterns from all four match fields are checked the same way.
 */
using System.Text.RegularExpressions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Rules;

namespace TelvoRix.Signatures;

/// <summary>
/// Validates the authoring rules of every rule in a pack.
/// </summary>
public static class RuleLinter
{
    /// <summary>
    /// Case sensitive: "6S-AUTH-WEAK-HASH" passes, with AUTH as the hyphen-free area, while
    /// lowercase ids fail.
    /// </summary>
    private static readonly Regex IdPattern = new("^6S-[A-Z0-9]+-[A-Z0-9-]+$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Checks pattern text only: "(a+)+" matches because the group holds a quantifier and is itself
    /// followed by one, while "(a+)?" does not.
    /// </summary>
    private static readonly Regex NestedQuantifier = new(@"(\([^)]*[+*][^)]*\)[+*])", RegexOptions.CultureInvariant);

    /// <summary>
    /// Lints the pack and returns one issue per violation.
    /// </summary>
    public static IReadOnlyList<string> Lint(RulePack pack)
    {
        List<string> issues = [];
        foreach (RuleDefinition rule in pack.Rules)
        {
            if (!IdPattern.IsMatch(rule.Id))
            {
                issues.Add($"{rule.Id}: id must match 6S-<AREA>-<NAME>.");
            }

            if (string.IsNullOrWhiteSpace(rule.Message))
            {
                issues.Add($"{rule.Id}: message is empty.");
            }

            if (string.IsNullOrWhiteSpace(rule.Remediation))
            {
                issues.Add($"{rule.Id}: remediation is empty.");
            }

            if (rule.Cwe.Count == 0)
            {
                issues.Add($"{rule.Id}: no CWE mapping.");
            }

            if (rule.Languages.Count == 0)
            {
                issues.Add($"{rule.Id}: no languages declared (rule applies to everything).");
            }

            // Both counts must reach 2, so a rule with 3 positive and 1 negative test gets this
            // single issue.
            if (rule.Tests.Count(test => test.Positive) < 2 || rule.Tests.Count(test => !test.Positive) < 2)
            {
                issues.Add($"{rule.Id}: needs at least 2 positive and 2 negative inline tests.");
            }

            List<string> patterns = [];
            if (rule.Match.Pattern is not null)
            {
                patterns.Add(rule.Match.Pattern);
            }

            patterns.AddRange(rule.Match.Patterns);
            patterns.AddRange(rule.Match.Sources);
            patterns.AddRange(rule.Match.Sinks);

            foreach (string pattern in patterns)
            {
                if (!SafeRegex.TryCreate(pattern, RegexOptions.CultureInvariant, out Regex? compiled, out string? error))
                {
                    issues.Add($"{rule.Id}: invalid regex ({error}).");
                    // A pattern that fails to compile gets only this issue and skips the nested
                    // quantifier and length checks.
                    continue;
                }

                if (NestedQuantifier.IsMatch(pattern))
                {
                    issues.Add($"{rule.Id}: nested quantifier detected, possible ReDoS.");
                }

                if (pattern.Length > 1000)
                {
                    issues.Add($"{rule.Id}: pattern longer than 1000 characters.");
                }
            }
        }

        return issues;
    }
}
