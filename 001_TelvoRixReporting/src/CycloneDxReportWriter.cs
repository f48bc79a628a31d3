/*
 * Writes a CycloneDX JSON bill of materials synchronously. ReportFormat.Sbom supplies the
 * component list, the metadata timestamp and a seed, and the seed becomes the serial number. One
 * library entry is written per component, in the order Sbom returns them.
 */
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
        var (components, timestamp, seed) = ReportFormat.Sbom(Format, result, options);
        // Disposing a Utf8JsonWriter does not close the stream it writes to, so the caller's
        // stream stays open as IReportWriter promises.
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
                // A null licence leaves the licenses key out of the component entirely rather than
                // writing an empty array.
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
        // Flush must run before returning, or buffered JSON could still be unwritten when the
        // caller reads the stream; the returned task is already complete.
        writer.Flush();
        return Task.CompletedTask;
    }
}
