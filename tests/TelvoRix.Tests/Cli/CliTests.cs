/*
 * Drives the telvorix command end to end by calling Program.Main with argument arrays and checking
 * its exit code and console text. Run sends both output streams into one writer and restores the
 * console afterwards. The tests pin the exit codes: 0 for a passing scan or baseline, 1 when
 * policy or a rule self-test fails, and 2 for a missing path, an unknown or incomplete option, or
 * a file error.
 */
using TelvoRix.Cli;

namespace TelvoRix.Tests;

/// <summary>The telvorix command through its entry point; console redirection keeps these in one class.</summary>
public sealed class CliTests
{
    private static async Task<(int Exit, string Output)> Run(params string[] args)
    {
        // Standard output and standard error share this writer, so a message checked with Contains
        // may come from either stream.
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return (await Program.Main(args), output.ToString());
        }
        finally
        {
            // Restoring in finally means an exception from Main cannot leave the process-wide
            // console pointed at this writer for later tests.
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public async Task Scan_WritesReportsAndFailsUnderPolicy()
    {
        using var dir = new TempDir();
        dir.Write("app/Dockerfile", "FROM alpine:3.20\n");
        var policy = dir.Write("policy.yml", "fail_on: high\n");
        var reports = Path.Combine(dir.Path, "reports");

        var (exit, output) = await Run("scan", Path.Combine(dir.Path, "app"), "--out", reports, "--format", "sarif,csv", "--policy", policy);

        // The one Dockerfile yields one high finding, and fail_on: high turns it into exit code 1;
        // --format takes a comma-separated list and writes one report file per entry.
        Assert.Equal(1, exit);
        Assert.Contains("High: 1", output);
        Assert.Contains("Policy failure [fail_on]", output);
        Assert.True(File.Exists(Path.Combine(reports, "telvorix-report.sarif")));
        Assert.True(File.Exists(Path.Combine(reports, "telvorix-report.csv")));
    }

    [Fact]
    public async Task Baseline_ThenScanWithIt_LeavesNothing()
    {
        using var dir = new TempDir();
        // Write returns the full path of the file it wrote, so its directory is the app folder,
        // where the baseline command stores .telvorix-baseline.json.
        var app = Path.GetDirectoryName(dir.Write("app/Dockerfile", "FROM alpine:3.20\n"))!;
        var reports = Path.Combine(dir.Path, "reports");

        Assert.Equal(0, (await Run("baseline", app)).Exit);
        var (exit, output) = await Run("scan", app, "--out", reports, "--baseline", Path.Combine(app, ".telvorix-baseline.json"));

        // The baseline accepts every finding, so the scan passes; with no --format, json and html
        // reports are written.
        Assert.Equal(0, exit);
        Assert.Contains("High: 0", output);
        Assert.True(File.Exists(Path.Combine(reports, "telvorix-report.json")));
        Assert.True(File.Exists(Path.Combine(reports, "telvorix-report.html")));
    }

    [Fact]
    public async Task RuleTest_FailsOnAPositiveCaseThatDoesNotMatchOrABrokenFile()
    {
        using var dir = new TempDir();
        var rules = dir.Write("rules.yml", """
            - id: 6S-TEST-001
              title: Test token
              severity: high
              cwe: [CWE-798]
              match:
                kind: regex
                pattern: 'TOKEN_[0-9]+'
              tests:
                must_match: ['x = TOKEN_1', 'x = token_2']
                must_not_match: ['x = 1', 'y = 2']
            """);

        // The second must_match sample is lower case and the regex is case-sensitive, so the
        // rule's self-test fails and the output names the rule.
        var (exit, output) = await Run("rule", "test", rules);

        Assert.Equal(1, exit);
        Assert.Contains("6S-TEST-001", output);
        dir.Write("broken/broken.yml", "- id: BROKEN\n  title: [unclosed\n");
        (exit, output) = await Run("rule", "test", Path.Combine(dir.Path, "broken"));
        Assert.Equal(1, exit);
        Assert.Contains("broken.yml: cannot parse YAML", output);
    }

    [Fact]
    public async Task MissingPathBadCommandLineOrFileError_ExitsTwo()
    {
        var (exit, output) = await Run("scan", "/no/such/folder");
        Assert.Equal(2, exit);
        Assert.Contains("Path does not exist: /no/such/folder", output);
        // A --format with no value, a misspelled option and an option that baseline does not
        // accept are all rejected with exit code 2.
        Assert.Equal(2, (await Run("scan", ".", "--format")).Exit);
        using var dir = new TempDir();
        var file = dir.Write("report", "taken");
        Assert.Equal(2, (await Run("scan", dir.Path, "--polcy", "policy.yml")).Exit);
        Assert.Equal(2, (await Run("baseline", dir.Path, "--history")).Exit);
        (exit, output) = await Run("scan", dir.Path, "--out", file);
        Assert.Equal(2, exit);
        Assert.DoesNotContain("   at ", output);
    }
}
