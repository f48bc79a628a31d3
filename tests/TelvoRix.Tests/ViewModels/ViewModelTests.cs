/*
 * Drives the app's dashboard and findings view models with hand-built findings and statistics,
 * with no UI attached. The dashboard test checks the text it derives from one loaded scan, its
 * top-rule ranking, a whole-object change notification, and the hour format on a second load. The
 * findings test walks one sequence of severity, search and category filter changes and follows how
 * the selection moves or clears, then resets everything with the clear command.
 */
using TelvoRix.App.ViewModels;
using TelvoRix.Core.Model;

namespace TelvoRix.Tests;

public class ViewModelTests
{
    private static Finding F(string rule, Severity severity, FindingCategory category, string title, string file, Confidence confidence = Confidence.Medium) => new()
    {
        RuleId = rule, Title = title, Category = category, Severity = severity, Confidence = confidence,
        Location = new Location(file, 3, 1, 3, 9), Message = "found here",
    };

    /// <summary>
    /// The default 125 seconds formats as 2:05; the statistics are set apart from the findings so
    /// that file counts and languages come only from here.
    /// </summary>
    private static ScanResult Result(IReadOnlyList<Finding> findings, double seconds = 125) => new()
    {
        Findings = findings,
        Diagnostics = [],
        RulePack = RulePackInfo.Empty,
        Statistics = new ScanStatistics
        {
            FilesDiscovered = 10, FilesScanned = 9, FilesExcluded = 2, FilesSkipped = 1,
            Duration = TimeSpan.FromSeconds(seconds),
            FindingsBySeverity = new Dictionary<Severity, int> { [Severity.Critical] = 1, [Severity.High] = 1, [Severity.Low] = 1 },
            FilesByLanguage = new Dictionary<string, int> { ["python"] = 3, ["csharp"] = 12, ["elixir"] = 3 },
        },
    };

    [Fact]
    public void Dashboard_Load_ShowsScanAndRaisesChanges()
    {
        var dashboard = new DashboardViewModel();
        var raised = new List<string?>();
        dashboard.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        dashboard.Load(Result(
        [
            F("R-B", Severity.Low, FindingCategory.Sast, "t", "a.cs"),
            F("R-B", Severity.High, FindingCategory.Sast, "t", "a.cs"),
            F("R-A", Severity.Critical, FindingCategory.Secrets, "t", "b.env"),
            F("R-C", Severity.Info, FindingCategory.Iac, "t", "c.tf"),
        ]));

        Assert.True(dashboard.HasResult);
        // Files shows FilesScanned (9), not FilesDiscovered (10), which goes into the scope text
        // instead.
        Assert.Equal(["4", "1", "1", "0", "1", "9"], [dashboard.TotalText, dashboard.CriticalText, dashboard.HighText, dashboard.MediumText, dashboard.LowText, dashboard.FilesText]);
        Assert.True(dashboard.HasScope);
        Assert.Equal("10 files in scope, 2 excluded, 1 skipped", dashboard.ScopeText);
        Assert.Equal("2:05", dashboard.DurationText);
        // Languages are listed by count descending, ties by name (Elixir before Python), each with
        // a display name and separated by two spaces.
        Assert.Equal("C# 12  Elixir 3  Python 3", dashboard.LanguagesText);
        // R-B's two findings give a count of 2 and the higher of their severities, High; the tied
        // R-A and R-C come out in that order.
        Assert.Equal([new TopRuleRow("R-B", 2, Severity.High), new TopRuleRow("R-A", 1, Severity.Critical), new TopRuleRow("R-C", 1, Severity.Info)], dashboard.TopRules);
        // An empty property name is the PropertyChanged convention for "all properties changed".
        Assert.Contains(string.Empty, raised);
        dashboard.Load(Result([], 3725));
        // 3725 seconds is 1 hour, 2 minutes, 5 seconds, so an hours field appears.
        Assert.Equal("1:02:05", dashboard.DurationText);
    }

    [Fact]
    public void Findings_FilterBySeveritySearchAndCategory_KeepOrMoveSelection_AndClear()
    {
        var findings = new FindingsViewModel();
        findings.Load(
        [
            F("SQL-1", Severity.Critical, FindingCategory.Sast, "SQL injection", "src/a.cs"),
            F("KEY-1", Severity.Low, FindingCategory.Secrets, "Cloud key", "conf/b.env"),
            F("XSS-1", Severity.High, FindingCategory.Sast, "Cross-site scripting", "web/c.js"),
        ]);
        // Loading selects the first finding.
        Assert.Equal("SQL-1", findings.Selected?.RuleId);

        findings.SeverityIndex = 2; // High
        Assert.Equal(["XSS-1"], findings.Visible.Select(row => row.RuleId));
        // SQL-1 is filtered out, so the selection moves to the only visible row.
        Assert.Equal("XSS-1", findings.Selected?.RuleId);
        Assert.Equal("1 of 3 findings", findings.CountText);

        findings.SeverityIndex = 0;
        // Clearing the filter keeps XSS-1 selected because it is still visible.
        Assert.Equal("XSS-1", findings.Selected?.RuleId);

        // The search is trimmed, ignores case, and matches the file path.
        findings.SearchText = "  B.ENV ";
        Assert.Equal(["KEY-1"], findings.Visible.Select(row => row.RuleId));
        findings.CategoryIndex = 1; // Sast
        // Search and category filters combine: the only match is a secret, not SAST, so nothing is
        // left visible and the selection becomes null.
        Assert.Empty(findings.Visible);
        Assert.True(findings.HasNoMatches);
        Assert.Null(findings.Selected);

        findings.ClearFiltersCommand.Execute(null);
        Assert.Equal((string.Empty, 0, 0, 3), (findings.SearchText, findings.SeverityIndex, findings.CategoryIndex, findings.Visible.Count));
        // After the clear, the selection returns to the first finding.
        Assert.Equal("SQL-1", findings.Selected?.RuleId);
    }
}
