/*
 * Serialises a scan's findings as JUnit-style XML, so that each finding shows up as a failed test
 * case in tools that read JUnit results. Findings are first put in the order given by
 * ReportFormat.Ordered. They are then grouped into one testsuite per category wire name, and each
 * finding gets a testcase with a failure body built by BuildDetails. Every attribute value and
 * text body passes through E. The whole document is built in memory and written to the stream in
 * one synchronous call.
 */
using System.Globalization;
using System.Text;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>
/// JUnit XML: one testsuite per category, one testcase per finding, findings as failures.
/// </summary>
public sealed class JUnitReportWriter : IReportWriter
{
    public string Format => "junit";
    public string Extension => ".xml";
    public bool IsMachineReadable => true;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ordered = ReportFormat.Ordered(result.Findings).ToList();
        // Every finding is reported as a failure, so the failure count always equals the test
        // count.
        var failures = ordered.Count;

        var builder = new StringBuilder();
        builder.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n");
        builder.Append("<testsuites name=\"6Source\" tests=\"").Append(ordered.Count.ToString(CultureInfo.InvariantCulture))
               .Append("\" failures=\"").Append(failures.ToString(CultureInfo.InvariantCulture))
               .Append("\" errors=\"0\">\n");

        // Groups are keyed and sorted by the category's wire string with ordinal comparison, so
        // suite order does not depend on the current culture. GroupBy keeps the Ordered sequence
        // inside each group.
        foreach (var group in ordered.GroupBy(finding => finding.Category.ToWire()).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            builder.Append("  <testsuite name=\"").Append(E(group.Key)).Append("\" tests=\"")
                .Append(group.Count().ToString(CultureInfo.InvariantCulture))
                .Append("\" failures=\"").Append(group.Count().ToString(CultureInfo.InvariantCulture))
                .Append("\" errors=\"0\">\n");
            foreach (var finding in group)
            {
                // A testcase is identified by "category.ruleId" as its classname and
                // "file:startLine" as its name, for example "secrets.R1" and "src/a.cs:12".
                builder.Append("    <testcase classname=\"").Append(E(finding.Category.ToWire())).Append('.').Append(E(finding.RuleId))
                    .Append("\" name=\"").Append(E(finding.Location.File)).Append(':').Append(finding.Location.StartLine.ToString(CultureInfo.InvariantCulture)).Append("\">\n");
                builder.Append("      <failure type=\"").Append(E(finding.Severity.ToWire())).Append("\" message=\"").Append(E(finding.Title)).Append("\">\n");
                // The details text is escaped as element content. Its last line has no trailing
                // newline, so the "\n" appended next separates it from the closing tag.
                builder.Append(E(BuildDetails(finding, options)));
                builder.Append("\n      </failure>\n");
                builder.Append("    </testcase>\n");
            }
            builder.Append("  </testsuite>\n");
        }

        // With no findings, one empty self-closing testsuite is emitted so the testsuites element
        // still has a child.
        if (ordered.Count == 0)
        {
            builder.Append("  <testsuite name=\"6source\" tests=\"0\" failures=\"0\" errors=\"0\"/>\n");
        }
        builder.Append("</testsuites>\n");

        // UTF-8 without a byte order mark, matching the encoding named in the XML declaration.
        var bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
        stream.Write(bytes, 0, bytes.Length);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds plain-text lines in a fixed order. Optional lines (message, snippet, CWE,
    /// remediation) are skipped when blank or empty. Snippets also depend on
    /// options.IncludeSnippets.
    /// </summary>
    private static string BuildDetails(Finding finding, ReportOptions options)
    {
        var builder = new StringBuilder();
        builder.Append("Rule: ").Append(finding.RuleId).Append('\n');
        builder.Append("Severity: ").Append(finding.Severity.ToWire());
        builder.Append(" (confidence ").Append(finding.Confidence.ToWire()).Append(")\n");
        // Uses whatever string form Location produces.
        builder.Append("Location: ").Append(finding.Location).Append('\n');
        if (!string.IsNullOrWhiteSpace(finding.Message))
        {
            builder.Append("Message: ").Append(finding.Message).Append('\n');
        }
        if (options.IncludeSnippets && !string.IsNullOrWhiteSpace(finding.Snippet))
        {
            builder.Append("Snippet: ").Append(finding.Snippet).Append('\n');
        }
        if (finding.Cwe.Count > 0)
        {
            builder.Append("CWE: ").Append(string.Join(", ", finding.Cwe)).Append('\n');
        }
        if (!string.IsNullOrWhiteSpace(finding.Remediation))
        {
            builder.Append("Remediation: ").Append(finding.Remediation).Append('\n');
        }
        builder.Append("Fingerprint: ").Append(finding.Fingerprint);
        return builder.ToString();
    }

    /// <summary>
    /// Null or empty gives an empty string. "&amp;" must be replaced first, otherwise the "&amp;"
    /// inside later entities would be escaped again. For example, "a&lt;b" becomes "a&amp;lt;b",
    /// not "a&amp;amp;lt;b".
    /// </summary>
    private static string E(string value) => string.IsNullOrEmpty(value)
        ? string.Empty
        : value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("'", "&apos;", StringComparison.Ordinal);
}
