using System.Globalization;
using System.Text.Json;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>CycloneDX 1.5 JSON bill of materials of the scanned components.</summary>
public sealed class CycloneDxReportWriter : IReportWriter
{
    public string Format => "cyclonedx";
    public string Extension => ".cdx.json";
    public bool IsMachineReadable => true;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The same order as the JSON report's components, so the serial number seed is stable.
        var components = result.Components
            .OrderBy(component => component.Ecosystem, StringComparer.Ordinal)
            .ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(component => component.Version, StringComparer.Ordinal)
            .ToList();
        string timestamp = options.EffectiveTimestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        // The serial number is derived from the name, the time and the contents: fixed when
        // deterministic, and new for each wall-clock run otherwise.
        string seed = string.Join('\n', new[] { Format, options.BaseName, timestamp }.Concat(components.Select(component => component.Purl)));
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        writer.WriteString("bomFormat", "CycloneDX");
        writer.WriteString("specVersion", "1.5");
        writer.WriteString("serialNumber", "urn:uuid:" + ReportFormat.DeterministicUuid(seed));
        writer.WriteNumber("version", 1);
        writer.WriteStartObject("metadata");
        writer.WriteString("timestamp", timestamp);
        writer.WriteEndObject();
        writer.WriteStartArray("components");
        foreach (var component in components)
        {
            writer.WriteStartObject();
            writer.WriteString("type", "library");
            writer.WriteString("name", component.Name);
            writer.WriteString("version", component.Version);
            writer.WriteString("purl", component.Purl);
            // Manifests declare licences as SPDX expressions, which CycloneDX takes as they are.
            if (component.License != null)
            {
                writer.WriteStartArray("licenses");
                writer.WriteStartObject();
                writer.WriteString("expression", component.License);
                writer.WriteEndObject();
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        return Task.CompletedTask;
    }
}
