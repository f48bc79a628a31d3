/*
 * Builds a human-readable Markdown summary of a scan, built up in one StringBuilder and written to
 * the stream as UTF-8. The summary starts with a title, followed by a table with a verdict and
 * counts per severity, and a bullet list of scan statistics, pack details and optional policy
 * results. After that come a findings table capped at MaxFindings rows and a collapsible list of
 * diagnostics. Findings follow ReportFormat.Ordered. Free-text titles and diagnostic messages go
 * through Escape so they cannot break the table layout.
 */
using System.Globalization;
using System.Text;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>
/// Markdown summary suitable for a PR comment or a GitHub Step Summary. It is a summary,
/// not an exhaustive dump: large runs link to the richer HTML/SARIF artifacts.
/// </summary>
public sealed class MarkdownReportWriter : IReportWriter
{
    /// <summary>
    /// Caps the findings table. With 130 findings, 100 rows are shown and a note says 30 more were
    /// omitted.
    /// </summary>
    private const int MaxFindings = 100;

    public string Format => "md";
    public string Extension => ".md";
    public bool IsMachineReadable => false;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ordered = ReportFormat.Ordered(result.Findings).ToList();
        var builder = new StringBuilder();

        // The heading text comes straight from the options.
        builder.Append("# ").Append(options.Title).Append("\n\n");

        var critical = ordered.Count(finding => finding.Severity == Severity.Critical);
        var high = ordered.Count(finding => finding.Severity == Severity.High);
        var medium = ordered.Count(finding => finding.Severity == Severity.Medium);
        var low = ordered.Count(finding => finding.Severity == Severity.Low);
        var info = ordered.Count(finding => finding.Severity == Severity.Info);
        // The verdict reflects the highest of critical, high or medium that has any findings. A
        // run with only low or info findings is still shown as clean.
        var verdict = critical > 0 ? "🔴 Action required"
            : high > 0 ? "🟠 Review required"
            : medium > 0 ? "🟡 Minor issues"
            : "🟢 Clean";

        builder.Append("| Result | Pack | Critical | High | Medium | Low | Info | Total |\n");
        builder.Append("|---|---|---|---|---|---|---|---|\n");
        // One data row. The total is the count of all findings, not a sum taken from the five
        // severity columns.
        builder.Append("| ").Append(verdict).Append(" | ").Append(result.RulePack.Name).Append(' ').Append(result.RulePack.Version).Append(" | ")
               .Append(critical.ToString(CultureInfo.InvariantCulture)).Append(" | ")
               .Append(high.ToString(CultureInfo.InvariantCulture)).Append(" | ")
               .Append(medium.ToString(CultureInfo.InvariantCulture)).Append(" | ")
               .Append(low.ToString(CultureInfo.InvariantCulture)).Append(" | ")
               .Append(info.ToString(CultureInfo.InvariantCulture)).Append(" | ")
               .Append(ordered.Count.ToString(CultureInfo.InvariantCulture)).Append(" |\n\n");

        // Shows the excluded count with a "+" suffix when the count is approximate, for example
        // "excluded by globs: 12+".
        builder.Append("- **Files scanned:** ").Append(result.Statistics.FilesScanned.ToString(CultureInfo.InvariantCulture))
               .Append(" (skipped: ").Append(result.Statistics.FilesSkipped.ToString(CultureInfo.InvariantCulture))
               .Append(", excluded by globs: ").Append(result.Statistics.FilesExcluded.ToString(CultureInfo.InvariantCulture))
               .Append(result.Statistics.FilesExcludedIsApproximate ? "+" : string.Empty).Append(")\n");
        builder.Append("- **Rules evaluated:** ").Append(result.Statistics.RulesEvaluated.ToString(CultureInfo.InvariantCulture))
               .Append(" · **pack:** `").Append(result.RulePack.Hash).Append("` · **signed:** ").Append(result.RulePack.Signed ? "yes" : "no").Append('\n');
        builder.Append("- **Components:** ").Append(result.Components.Count.ToString(CultureInfo.InvariantCulture)).Append('\n');
        // The policy line and its failure bullets appear only when a policy path was set.
        if (result.Policy.PolicyPath != null)
        {
            builder.Append("- **Policy:** ").Append(result.Policy.Passed ? "✅ passed" : "❌ failed").Append(" (`").Append(result.Policy.PolicyPath).Append("`)\n");
            foreach (var failure in result.Policy.Failures)
            {
                builder.Append("  - `").Append(failure.Rule).Append("` ").Append(failure.Message).Append('\n');
            }
        }
        builder.Append('\n');

        if (ordered.Count == 0)
        {
            builder.Append("No findings. ✅\n");
        }
        else
        {
            builder.Append("## Findings\n\n");
            builder.Append("| Severity | Rule | Location | Finding |\n|---|---|---|---|\n");
            // Rule id and location sit inside backticks and are not escaped. Only the title passes
            // through Escape.
            foreach (var finding in ordered.Take(MaxFindings))
            {
                builder.Append("| ").Append(Badge(finding.Severity)).Append(" | `").Append(finding.RuleId).Append("` | `")
                       .Append(finding.Location.File).Append(':').Append(finding.Location.StartLine.ToString(CultureInfo.InvariantCulture))
                       .Append("` | ").Append(Escape(finding.Title)).Append(" |\n");
            }
            // The remainder is computed against the cap, so the note appears only when rows were
            // actually dropped.
            if (ordered.Count > MaxFindings)
            {
                builder.Append("\n_").Append((ordered.Count - MaxFindings).ToString(CultureInfo.InvariantCulture))
                       .Append(" more finding(s) omitted; see the SARIF/HTML report for the full list._\n");
            }
        }

        // Diagnostics are listed in the order stored in result.Diagnostics, without re-sorting.
        // They sit inside an HTML details element so they stay collapsed.
        if (result.Diagnostics.Count > 0)
        {
            builder.Append("\n<details><summary>").Append(result.Diagnostics.Count.ToString(CultureInfo.InvariantCulture))
                   .Append(" diagnostic(s)</summary>\n\n");
            foreach (var diagnostic in result.Diagnostics)
            {
                builder.Append("- `").Append(diagnostic.Code).Append("` ").Append(Escape(diagnostic.Message));
                if (diagnostic.File != null)
                {
                    builder.Append(" _(").Append(diagnostic.File).Append(")_");
                }
                builder.Append('\n');
            }
            builder.Append("\n</details>\n");
        }

        builder.Append("\n<sub>Generated by 6Source ").Append(result.ToolVersion).Append(" · offline scan</sub>\n");

        // UTF-8 without a byte order mark. The stream is written synchronously and a completed
        // task is returned.
        var bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
        stream.Write(bytes, 0, bytes.Length);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any severity other than the four named ones falls through to the Info badge.
    /// </summary>
    private static string Badge(Severity severity) => severity switch
    {
        Severity.Critical => "🔴 Critical",
        Severity.High => "🟠 High",
        Severity.Medium => "🟡 Medium",
        Severity.Low => "🔵 Low",
        _ => "⚪ Info",
    };

    /// <summary>
    /// A pipe would end a table cell, so it is backslash-escaped. Newlines would end the row, so
    /// they become spaces. For example, "a|b\nc" becomes "a\|b c".
    /// </summary>
    private static string Escape(string value) => value.Replace("|", "\\|", StringComparison.Ordinal)
        .Replace("\n", " ", StringComparison.Ordinal);
}
