/*
 * Streams a scan result to the output as one indented JSON object through a single Utf8JsonWriter.
 * The root properties schemaVersion, generator, toolVersion and rulePack come first. After them
 * come summary, policy, findings, components and diagnostics, written in that order by helper
 * methods. Each helper adds a named property to the still-open root object, so all of them must
 * run between the root WriteStartObject and WriteEndObject calls, and in a fixed order to keep the
 * property order stable. Every collection is sorted with ordinal or explicit comparers, or uses
 * ReportFormat.Ordered, so the output does not depend on the current culture.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>Native JSON report: the canonical 6Source schema 1.0.</summary>
public sealed class JsonReportWriter : IReportWriter
{
    /// <summary>
    /// Emitted as the "schemaVersion" property at the top of every report.
    /// </summary>
    public const string SchemaVersion = "1.0";

    public string Format => "json";
    public string Extension => ".json";
    public bool IsMachineReadable => true;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The writer is disposed at the end of the method, after the explicit Flush below.
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        writer.WriteString("schemaVersion", SchemaVersion);
        writer.WriteString("generator", "6Source");
        writer.WriteString("toolVersion", result.ToolVersion);
        // Nested object describing the rule pack used, including its hash and whether it was
        // signed.
        writer.WriteStartObject("rulePack");
        writer.WriteString("name", result.RulePack.Name);
        writer.WriteString("version", result.RulePack.Version);
        writer.WriteString("hash", result.RulePack.Hash);
        writer.WriteBoolean("signed", result.RulePack.Signed);
        writer.WriteString("source", result.RulePack.Source);
        writer.WriteNumber("ruleCount", result.RulePack.RuleCount);
        writer.WriteEndObject();

        WriteSummary(writer, result);
        WritePolicy(writer, result);
        WriteFindings(writer, result, options);
        WriteComponents(writer, result);
        WriteDiagnostics(writer, result);

        writer.WriteEndObject();
        // Pushes the writer's buffered bytes into the stream before the method returns.
        writer.Flush();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Writes the "summary" object: total count, counts by severity, category and language, file
    /// and rule statistics, and the scanned roots.
    /// </summary>
    private static void WriteSummary(Utf8JsonWriter writer, ScanResult result)
    {
        writer.WriteStartObject("summary");
        writer.WriteNumber("total", result.Findings.Count);
        writer.WriteStartObject("bySeverity");
        // A fixed list is used so all five severity keys always appear, with 0 for any severity
        // that has no findings.
        foreach (var severity in new[] { Severity.Critical, Severity.High, Severity.Medium, Severity.Low, Severity.Info })
        {
            writer.WriteNumber(severity.ToWire(), result.Findings.Count(finding => finding.Severity == severity));
        }
        writer.WriteEndObject();
        writer.WriteStartObject("byCategory");
        // Only categories that actually have findings appear. Keys are sorted by their wire string
        // with ordinal comparison.
        foreach (var group in result.Findings.GroupBy(finding => finding.Category).OrderBy(group => group.Key.ToWire(), StringComparer.Ordinal))
        {
            writer.WriteNumber(group.Key.ToWire(), group.Count());
        }
        writer.WriteEndObject();
        writer.WriteStartObject("byLanguage");
        // Language counts come from the scan statistics, not from the findings, so languages with
        // no findings still appear.
        foreach (var pair in result.Statistics.FilesByLanguage.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            writer.WriteNumber(pair.Key, pair.Value);
        }
        writer.WriteEndObject();
        writer.WriteNumber("filesScanned", result.Statistics.FilesScanned);
        writer.WriteNumber("filesSkipped", result.Statistics.FilesSkipped);
        writer.WriteNumber("filesExcluded", result.Statistics.FilesExcluded);
        writer.WriteNumber("directoriesExcluded", result.Statistics.DirectoriesExcluded);
        // Marks that filesExcluded may be a lower bound rather than an exact count.
        writer.WriteBoolean("filesExcludedApproximate", result.Statistics.FilesExcludedIsApproximate);
        writer.WriteNumber("filesDiscovered", result.Statistics.FilesDiscovered);
        writer.WriteNumber("bytesScanned", result.Statistics.BytesScanned);
        writer.WriteNumber("rulesEvaluated", result.Statistics.RulesEvaluated);
        writer.WriteNumber("cacheHits", result.Statistics.CacheHits);
        writer.WriteStartArray("scannedRoots");
        foreach (var root in result.ScannedRoots)
        {
            writer.WriteStringValue(root);
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// "evaluated" is true only when a policy path is set. "passed" and the "failures" array are
    /// written either way, so an unevaluated policy still carries the Passed value held in the
    /// result.
    /// </summary>
    private static void WritePolicy(Utf8JsonWriter writer, ScanResult result)
    {
        writer.WriteStartObject("policy");
        writer.WriteBoolean("evaluated", result.Policy.PolicyPath != null);
        writer.WriteBoolean("passed", result.Policy.Passed);
        if (result.Policy.PolicyPath != null)
        {
            writer.WriteString("path", result.Policy.PolicyPath);
        }
        writer.WriteStartArray("failures");
        foreach (var failure in result.Policy.Failures)
        {
            writer.WriteStartObject();
            writer.WriteString("rule", failure.Rule);
            writer.WriteString("message", failure.Message);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Findings use the same ReportFormat.Ordered order as the other writers.
    /// </summary>
    private static void WriteFindings(Utf8JsonWriter writer, ScanResult result, ReportOptions options)
    {
        writer.WriteStartArray("findings");
        foreach (var finding in ReportFormat.Ordered(result.Findings))
        {
            writer.WriteStartObject();
            writer.WriteString("ruleId", finding.RuleId);
            writer.WriteString("title", finding.Title);
            writer.WriteString("category", finding.Category.ToWire());
            writer.WriteString("severity", finding.Severity.ToWire());
            writer.WriteString("confidence", finding.Confidence.ToWire());
            writer.WriteNumber("riskScore", finding.RiskScore);
            writer.WriteString("message", finding.Message);
            writer.WriteString("fingerprint", finding.Fingerprint);
            writer.WriteStartObject("location");
            writer.WriteString("file", finding.Location.File);
            writer.WriteNumber("startLine", finding.Location.StartLine);
            writer.WriteNumber("startColumn", finding.Location.StartColumn);
            writer.WriteNumber("endLine", finding.Location.EndLine);
            writer.WriteNumber("endColumn", finding.Location.EndColumn);
            writer.WriteEndObject();
            // Snippets are opt-in through options. An empty but non-null snippet is still written,
            // unlike remediation and fixDiff, which are dropped when blank.
            if (options.IncludeSnippets && finding.Snippet != null)
            {
                writer.WriteString("snippet", finding.Snippet);
            }
            if (!string.IsNullOrWhiteSpace(finding.Remediation))
            {
                writer.WriteString("remediation", finding.Remediation);
            }
            if (!string.IsNullOrWhiteSpace(finding.FixDiff))
            {
                writer.WriteString("fixDiff", finding.FixDiff);
            }
            // These arrays are always present, written as [] when empty.
            WriteStringArray(writer, "cwe", finding.Cwe);
            WriteStringArray(writer, "owasp", finding.Owasp);
            WriteStringArray(writer, "references", finding.References);
            WriteStringArray(writer, "tags", finding.Tags);
            // A package object appears only for findings tied to a named package. A missing
            // version becomes an empty string instead of null.
            if (!string.IsNullOrWhiteSpace(finding.PackageName))
            {
                writer.WriteStartObject("package");
                writer.WriteString("name", finding.PackageName);
                writer.WriteString("version", finding.PackageVersion ?? string.Empty);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteComponents(Utf8JsonWriter writer, ScanResult result)
    {
        writer.WriteStartArray("components");
        // Sort order is ecosystem (ordinal), then name ignoring case, then version (ordinal). For
        // example, "Foo" and "foo" in the same ecosystem tie on name and are ordered by version.
        foreach (var component in result.Components
                     .OrderBy(component => component.Ecosystem, StringComparer.Ordinal)
                     .ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(component => component.Version, StringComparer.Ordinal))
        {
            writer.WriteStartObject();
            writer.WriteString("name", component.Name);
            writer.WriteString("version", component.Version);
            writer.WriteString("ecosystem", component.Ecosystem);
            writer.WriteString("purl", component.Purl);
            writer.WriteBoolean("direct", component.IsDirect);
            // Optional fields are left out rather than written as JSON null.
            if (component.License != null)
            {
                writer.WriteString("license", component.License);
            }
            if (component.ManifestPath != null)
            {
                writer.WriteString("manifestPath", component.ManifestPath);
            }
            WriteStringArray(writer, "dependencies", component.Dependencies);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    private static void WriteDiagnostics(Utf8JsonWriter writer, ScanResult result)
    {
        writer.WriteStartArray("diagnostics");
        // A diagnostic with no file sorts as an empty string, so it comes before those with a
        // file. A missing line sorts as 0.
        foreach (var diagnostic in result.Diagnostics
                     .OrderBy(diagnostic => diagnostic.Code, StringComparer.Ordinal)
                     .ThenBy(diagnostic => diagnostic.File ?? string.Empty, StringComparer.Ordinal)
                     .ThenBy(diagnostic => diagnostic.Line ?? 0))
        {
            writer.WriteStartObject();
            writer.WriteString("severity", diagnostic.Severity.ToWire());
            writer.WriteString("code", diagnostic.Code);
            writer.WriteString("message", diagnostic.Message);
            if (diagnostic.File != null)
            {
                writer.WriteString("file", diagnostic.File);
            }
            if (diagnostic.Line != null)
            {
                writer.WriteNumber("line", diagnostic.Line.Value);
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Writes the property name and a JSON array of the values. An empty list produces an empty
    /// array, never a missing property.
    /// </summary>
    private static void WriteStringArray(Utf8JsonWriter writer, string name, IReadOnlyList<string> values)
    {
        writer.WriteStartArray(name);
        foreach (var value in values)
        {
            writer.WriteStringValue(value);
        }
        writer.WriteEndArray();
    }
}
