using System.Globalization;
using System.Text;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>CSV (RFC 4180): one header row, then one row per finding.</summary>
public sealed class CsvReportWriter : IReportWriter
{
    private static readonly string[] Header =
    [
        "severity", "category", "ruleId", "title", "file", "startLine", "startColumn", "confidence",
        "message", "cwe", "package", "packageVersion", "fingerprint",
    ];

    public string Format => "csv";
    public string Extension => ".csv";
    public bool IsMachineReadable => true;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var builder = new StringBuilder();
        AppendRow(builder, Header);
        foreach (var finding in ReportFormat.Ordered(result.Findings))
        {
            AppendRow(builder,
            [
                finding.Severity.ToWire(),
                finding.Category.ToWire(),
                finding.RuleId,
                finding.Title,
                finding.Location.File,
                finding.Location.StartLine.ToString(CultureInfo.InvariantCulture),
                finding.Location.StartColumn.ToString(CultureInfo.InvariantCulture),
                finding.Confidence.ToWire(),
                finding.Message,
                string.Join(';', finding.Cwe),
                finding.PackageName ?? string.Empty,
                finding.PackageVersion ?? string.Empty,
                finding.Fingerprint,
            ]);
        }

        var bytes = new UTF8Encoding(false).GetBytes(builder.ToString());
        stream.Write(bytes, 0, bytes.Length);
        return Task.CompletedTask;
    }

    /// <summary>Rows end in CRLF, as RFC 4180 asks.</summary>
    private static void AppendRow(StringBuilder builder, string[] fields)
    {
        builder.AppendJoin(',', fields.Select(Quote)).Append("\r\n");
    }

    /// <summary>
    /// A field holding a comma, a quote or a line break is wrapped in quotes, with each inner quote
    /// doubled; any other field is written as it is.
    /// </summary>
    private static string Quote(string field) => field.AsSpan().IndexOfAny(",\"\r\n") < 0
        ? field
        : "\"" + field.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
