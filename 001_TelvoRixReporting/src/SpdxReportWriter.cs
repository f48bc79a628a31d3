using System.Globalization;
using System.Text.Json;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>SPDX 2.3 JSON document describing the scanned components as packages.</summary>
public sealed class SpdxReportWriter : IReportWriter
{
    public string Format => "spdx";
    public string Extension => ".spdx.json";
    public bool IsMachineReadable => true;
    public string FileName(string baseName) => baseName + Extension;

    public Task WriteAsync(ScanResult result, ReportOptions options, Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (components, created, seed) = ReportFormat.Sbom(Format, result, options);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });

        writer.WriteStartObject();
        writer.WriteString("spdxVersion", "SPDX-2.3");
        writer.WriteString("dataLicense", "CC0-1.0");
        writer.WriteString("SPDXID", "SPDXRef-DOCUMENT");
        writer.WriteString("name", options.BaseName);
        // Escaping keeps a base name with spaces or slashes from breaking the namespace URI; for
        // example, "my report" becomes "my%20report".
        writer.WriteString("documentNamespace", ReportFormat.InformationUri + "/spdx/" + Uri.EscapeDataString(options.BaseName) + "-" + ReportFormat.DeterministicUuid(seed));
        writer.WriteStartObject("creationInfo");
        writer.WriteString("created", created);
        writer.WriteStartArray("creators");
        writer.WriteStringValue("Tool: 6Source-" + result.ToolVersion);
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.WriteStartArray("packages");
        // Ids come from the position in the sorted list, so duplicate components still get
        // distinct ids.
        for (int index = 0; index < components.Count; index++)
        {
            var component = components[index];
            writer.WriteStartObject();
            writer.WriteString("name", component.Name);
            writer.WriteString("SPDXID", PackageId(index));
            writer.WriteString("versionInfo", component.Version);
            // Every package gets NOASSERTION as its download location and filesAnalyzed false, and
            // no files section is written to go with them.
            writer.WriteString("downloadLocation", "NOASSERTION");
            writer.WriteBoolean("filesAnalyzed", false);
            // A null licence leaves licenseDeclared out of that package.
            if (component.License != null)
            {
                writer.WriteString("licenseDeclared", component.License);
            }
            writer.WriteStartArray("externalRefs");
            writer.WriteStartObject();
            writer.WriteString("referenceCategory", "PACKAGE-MANAGER");
            writer.WriteString("referenceType", "purl");
            // The purl is the only external reference written for each package.
            writer.WriteString("referenceLocator", component.Purl);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteStartArray("relationships");
        // This loop must cover the same index range as the packages loop; any other count would
        // make relationships point at ids that no package carries.
        for (int index = 0; index < components.Count; index++)
        {
            writer.WriteStartObject();
            writer.WriteString("spdxElementId", "SPDXRef-DOCUMENT");
            writer.WriteString("relationshipType", "DESCRIBES");
            writer.WriteString("relatedSpdxElement", PackageId(index));
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
        writer.Flush();
        return Task.CompletedTask;
    }

    private static string PackageId(int index) => "SPDXRef-Package-" + (index + 1).ToString(CultureInfo.InvariantCulture);
}
