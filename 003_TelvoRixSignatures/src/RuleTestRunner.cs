using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;
using TelvoRix.Core.Rules;

namespace TelvoRix.Signatures;

/// <summary>
/// Validates rules against their inline tests: each positive test must
/// produce at least one finding whose rule id matches, and each negative test must
/// produce none.
/// </summary>
public static class RuleTestRunner
{
    /// <summary>
    /// Runs the inline tests of every rule in the pack and returns a result per rule.
    /// </summary>
    public static IReadOnlyList<RuleTestResult> Run(RulePack pack)
        => pack.Rules.Select(RunRule).ToList();

    /// <summary>
    /// Runs the inline tests of one rule.
    /// </summary>
    public static RuleTestResult RunRule(RuleDefinition rule)
    {
        List<string> failures = [];
        // A rule that declares no languages is tested as C#, so its fixtures get a .cs extension.
        string language = rule.Languages.Count > 0 ? rule.Languages[0] : "csharp";
        // The matcher holds only this rule, yet findings are still filtered by id below, so any
        // finding carrying another id does not count as a match. A deprecated rule is tested too.
        RuleMatcher matcher = new([rule with { Deprecated = false }]);

        int positive = rule.Tests.Count(test => test.Positive);
        int negative = rule.Tests.Count(test => !test.Positive);
        // The count checks do not stop the tests from running, so one result can report both a
        // too-few-tests failure and individual test failures.
        if (positive < 2)
        {
            failures.Add($"Rule has {positive} positive test(s); at least 2 are required.");
        }

        if (negative < 2)
        {
            failures.Add($"Rule has {negative} negative test(s); at least 2 are required.");
        }

        foreach (RuleTest test in rule.Tests)
        {
            // Fixture files share one name; only the extension changes with the language, and the
            // recorded length is the code's character count.
            SourceFile file = new("fixture", "fixture." + ExtensionFor(language), test.Code.Length, language);
            TextContent content = TextContent.FromText(test.Code, file.RelativePath);
            bool matched = matcher.Match(file, content).Any(finding =>
                string.Equals(finding.RuleId, rule.Id, StringComparison.Ordinal));
            if (test.Positive && !matched)
            {
                failures.Add($"Positive test did not match: {Truncate(test.Code)}");
            }
            else if (!test.Positive && matched)
            {
                failures.Add($"Negative test matched: {Truncate(test.Code)}");
            }
        }

        return new RuleTestResult(rule.Id, positive, negative, failures);
    }

    /// <summary>
    /// Matching is case-insensitive, and an unlisted language falls back to "txt" instead of
    /// failing.
    /// </summary>
    private static string ExtensionFor(string language)
        => language.ToLowerInvariant() switch
        {
            "csharp" => "cs",
            "javascript" => "js",
            "typescript" => "ts",
            "python" => "py",
            "java" => "java",
            "kotlin" => "kt",
            "go" => "go",
            "php" => "php",
            "ruby" => "rb",
            "c" => "c",
            "cpp" => "cpp",
            "rust" => "rs",
            "swift" => "swift",
            "shell" => "sh",
            "powershell" => "ps1",
            "sql" => "sql",
            "terraform" => "tf",
            "yaml" => "yml",
            "json" => "json",
            "xml" => "xml",
            "dockerfile" => "dockerfile",
            _ => "txt",
        };

    /// <summary>
    /// Longer values are cut to 77 characters plus "...", so the text is never longer than 80; an
    /// 81-character sample becomes 77 + 3 = 80.
    /// </summary>
    private static string Truncate(string value) => value.Length > 80 ? value[..77] + "..." : value;
}
