using System.Text.Json;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>SARIF 2.1.0: one run, one rule per rule id, one result per finding.</summary>
public sealed class SarifReportWriter : IReportWriter
{
    /// <summary>The base id that locations resolve against when a repository root is set.</summary>
    private const string RootBaseId = "SRCROOT";

    public string Format => "sarif";
    public string Extension => ".sarif";
    public bool IsMachineReadable => true;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var ordered = ReportFormat.Ordered(result.Findings).ToList();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        writer.WriteString("$schema", "https://json.schemastore.org/sarif-2.1.0.json");
        writer.WriteString("version", "2.1.0");
        writer.WriteStartArray("runs");
        writer.WriteStartObject();
        writer.WriteStartObject("tool");
        writer.WriteStartObject("driver");
        writer.WriteString("name", "6Source");
        writer.WriteString("version", result.ToolVersion);
        writer.WriteString("informationUri", ReportFormat.InformationUri);
        writer.WriteStartArray("rules");
        // The first finding of each rule, in reporting order, supplies its description; rules are
        // sorted by id so their order does not depend on the findings' order.
        foreach (var finding in ordered.DistinctBy(finding => finding.RuleId).OrderBy(finding => finding.RuleId, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("id", finding.RuleId);
            writer.WriteStartObject("shortDescription");
            writer.WriteString("text", finding.Title);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteEndObject();

        // SARIF wants a base URI that ends in a slash; locations stay relative to it.
        if (options.RepositoryRoot != null)
        {
            writer.WriteStartObject("originalUriBaseIds");
            writer.WriteStartObject(RootBaseId);
            writer.WriteString("uri", options.RepositoryRoot.EndsWith('/') ? options.RepositoryRoot : options.RepositoryRoot + "/");
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        writer.WriteStartArray("results");
        foreach (var finding in ordered)
        {
            writer.WriteStartObject();
            writer.WriteString("ruleId", finding.RuleId);
            writer.WriteString("level", ReportFormat.SarifLevel(finding.Severity));
            writer.WriteStartObject("message");
            // SARIF requires message text, so an empty message falls back to the title.
            writer.WriteString("text", string.IsNullOrWhiteSpace(finding.Message) ? finding.Title : finding.Message);
            writer.WriteEndObject();
            writer.WriteStartArray("locations");
            writer.WriteStartObject();
            writer.WriteStartObject("physicalLocation");
            writer.WriteStartObject("artifactLocation");
            writer.WriteString("uri", ReportFormat.ToUri(finding.Location.File));
            if (options.RepositoryRoot != null)
            {
                writer.WriteString("uriBaseId", RootBaseId);
            }
            writer.WriteEndObject();
            writer.WriteStartObject("region");
            writer.WriteNumber("startLine", finding.Location.StartLine);
            writer.WriteNumber("startColumn", finding.Location.StartColumn);
            writer.WriteNumber("endLine", finding.Location.EndLine);
            writer.WriteNumber("endColumn", finding.Location.EndColumn);
            if (options.IncludeSnippets && finding.Snippet != null)
            {
                writer.WriteStartObject("snippet");
                writer.WriteString("text", finding.Snippet);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndArray();
            // A fingerprint is assigned by the scan orchestrator; an unassigned one is left out
            // rather than written as an empty value.
            if (finding.Fingerprint.Length > 0)
            {
                writer.WriteStartObject("partialFingerprints");
                writer.WriteString("6sourceFingerprint/v1", finding.Fingerprint);
                writer.WriteEndObject();
            }
            writer.WriteStartObject("properties");
            writer.WriteString("security-severity", ReportFormat.SecuritySeverity(finding.Severity));
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        return Task.CompletedTask;
    }
}
