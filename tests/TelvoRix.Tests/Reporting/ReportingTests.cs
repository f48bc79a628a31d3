/*
 * Builds a scan result with two SAST findings and two dependency components, writes it in every
 * registered report format, and parses each output back to check what it holds. Other tests check
 * the registry's error for an unknown format, CSV quoting, leaving out snippets in every format,
 * and that default options give the same bytes twice while a caller-supplied timestamp is used
 * when determinism is off. F and Result build the shared input, and the snippet's SELECT text is
 * what the snippet test searches for.
 */
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;
using TelvoRix.Reporting;

namespace TelvoRix.Tests;

public class ReportingTests
{
    private static Finding F(string rule, Severity severity, string title, string file, string message = "found here") => new()
    {
        RuleId = rule, Title = title, Category = FindingCategory.Sast, Severity = severity,
        Location = new Location(file, 7, 3, 7, 20), Message = message, Snippet = "query = \"SELECT \" + id", Fingerprint = "fp-" + rule,
    };

    private static ScanResult Result(params Finding[] findings) => new()
    {
        Findings = findings,
        Diagnostics = [],
        Statistics = new ScanStatistics { FilesScanned = 2 },
        RulePack = RulePackInfo.Empty,
        ToolVersion = "1.2.3",
        Components =
        [
            new DependencyComponent { Name = "lodash", Version = "4.17.21", Ecosystem = "npm", License = "MIT" },
            new DependencyComponent { Name = "Newtonsoft.Json", Version = "13.0.3", Ecosystem = "nuget" },
        ],
    };

    [Fact]
    public async Task ReportService_WritesEveryFormat_EachParsesAndHoldsTheScan()
    {
        // A GUID-named folder keeps each run apart; the finally block deletes it even when an
        // assertion fails.
        var dir = Path.Combine(Path.GetTempPath(), "telvorix-reports-" + Guid.NewGuid().ToString("N"));
        try
        {
            var result = Result(F("SS-SQL-001", Severity.Critical, "SQL built from input", "src/app.cs"), F("SS-SEC-002", Severity.Medium, "Hard-coded token", "config/my settings.yml"));
            var formats = ReportWriterRegistry.CreateDefault().Formats.ToList();
            // Only RepositoryRoot is set, so every other option keeps its default, including the
            // fixed timestamps checked below.
            var artifacts = await new ReportService(new PhysicalFileSystem()).WriteAsync(result, formats, dir, new ReportOptions { RepositoryRoot = "https://repo.example/tree/main" });

            // Artifacts come back in alphabetical format order, eight of them, so every default
            // writer must have run.
            Assert.Equal(["csv", "cyclonedx", "html", "json", "junit", "md", "sarif", "spdx"], artifacts.Select(a => a.Format));
            // Single also fails the test if one format produced two artifacts.
            string Text(string format) => File.ReadAllText(artifacts.Single(a => a.Format == format).Path);
            JsonElement Json(string format) => JsonDocument.Parse(Text(format)).RootElement;

            Assert.Equal(2, Json("json").GetProperty("findings").GetArrayLength());
            Assert.Equal(2, XDocument.Parse(Text("junit")).Descendants("testcase").Count());
            Assert.Contains("SQL built from input", Text("html"));
            Assert.Contains("Hard-coded token", Text("html"));
            Assert.Contains("`SS-SQL-001`", Text("md"));
            // Rows end in CRLF; RemoveEmptyEntries drops the empty piece after the last line
            // terminator, leaving the header plus one row per finding.
            var csv = Text("csv").Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, csv.Length);
            Assert.StartsWith("severity,category,ruleId,title,file,startLine", csv[0]);
            // The medium SS-SEC-002 row comes first although it was passed second, so the writer
            // does not keep input order; the path with a space stays unquoted because it holds no
            // comma, quote or newline.
            Assert.StartsWith("medium,sast,SS-SEC-002,Hard-coded token,config/my settings.yml,7,3", csv[1]);

            var sarif = Json("sarif");
            Assert.Equal("2.1.0", sarif.GetProperty("version").GetString());
            var run = sarif.GetProperty("runs")[0];
            Assert.Equal("6Source", run.GetProperty("tool").GetProperty("driver").GetProperty("name").GetString());
            Assert.Equal(["SS-SEC-002", "SS-SQL-001"], run.GetProperty("tool").GetProperty("driver").GetProperty("rules").EnumerateArray().Select(r => r.GetProperty("id").GetString()));
            // The test expects the configured root back with a trailing slash added.
            Assert.Equal("https://repo.example/tree/main/", run.GetProperty("originalUriBaseIds").GetProperty("SRCROOT").GetProperty("uri").GetString());
            var results = run.GetProperty("results").EnumerateArray().ToList();
            Assert.Equal(["SS-SEC-002", "SS-SQL-001"], results.Select(r => r.GetProperty("ruleId").GetString()));
            // SARIF results use the same order as the CSV, and severity maps to level: medium
            // gives warning, critical gives error.
            Assert.Equal(["warning", "error"], results.Select(r => r.GetProperty("level").GetString()));
            // results[1] is the critical SQL finding, whose security-severity is written as the
            // string "9.5".
            Assert.Equal("9.5", results[1].GetProperty("properties").GetProperty("security-severity").GetString());
            // partialFingerprints must hold exactly one entry, carrying the finding's Fingerprint.
            Assert.Equal("fp-SS-SQL-001", results[1].GetProperty("partialFingerprints").EnumerateObject().Single().Value.GetString());
            var location = results[0].GetProperty("locations")[0].GetProperty("physicalLocation");
            // Unlike the CSV, the SARIF URI percent-encodes the space and stays relative to the
            // SRCROOT base.
            Assert.Equal("config/my%20settings.yml", location.GetProperty("artifactLocation").GetProperty("uri").GetString());
            Assert.Equal("SRCROOT", location.GetProperty("artifactLocation").GetProperty("uriBaseId").GetString());
            Assert.Equal(7, location.GetProperty("region").GetProperty("startLine").GetInt32());
            Assert.Contains("SELECT", location.GetProperty("region").GetProperty("snippet").GetProperty("text").GetString());

            var bom = Json("cyclonedx");
            Assert.Equal("CycloneDX", bom.GetProperty("bomFormat").GetString());
            Assert.Equal("1.5", bom.GetProperty("specVersion").GetString());
            // The serial number must be a lowercase version-4 UUID in URN form.
            Assert.Matches("^urn:uuid:[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", bom.GetProperty("serialNumber").GetString());
            Assert.Equal("1980-01-01T00:00:00Z", bom.GetProperty("metadata").GetProperty("timestamp").GetString());
            var components = bom.GetProperty("components").EnumerateArray().ToList();
            Assert.Equal(["pkg:npm/lodash@4.17.21", "pkg:nuget/newtonsoft.json@13.0.3"], components.Select(c => c.GetProperty("purl").GetString()));
            Assert.Equal("MIT", components[0].GetProperty("licenses")[0].GetProperty("expression").GetString());

            var spdx = Json("spdx");
            Assert.Equal("SPDX-2.3", spdx.GetProperty("spdxVersion").GetString());
            Assert.Equal("SPDXRef-DOCUMENT", spdx.GetProperty("SPDXID").GetString());
            Assert.Equal("telvorix-report", spdx.GetProperty("name").GetString());
            // Only an absolute, well-formed URI is required, not a particular value.
            Assert.True(Uri.IsWellFormedUriString(spdx.GetProperty("documentNamespace").GetString(), UriKind.Absolute));
            Assert.Equal("1980-01-01T00:00:00Z", spdx.GetProperty("creationInfo").GetProperty("created").GetString());
            Assert.Equal("Tool: 6Source-1.2.3", spdx.GetProperty("creationInfo").GetProperty("creators")[0].GetString());
            var packages = spdx.GetProperty("packages").EnumerateArray().ToList();
            Assert.Equal(["lodash", "Newtonsoft.Json"], packages.Select(p => p.GetProperty("name").GetString()));
            Assert.Equal(["SPDXRef-Package-1", "SPDXRef-Package-2"], packages.Select(p => p.GetProperty("SPDXID").GetString()));
            Assert.All(packages, p => Assert.Equal("NOASSERTION", p.GetProperty("downloadLocation").GetString()));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void Registry_UnknownFormat_ThrowsListingKnownFormats()
    {
        // Get rejects an unknown format with ArgumentException, and its message quotes the bad
        // name and lists the known formats alphabetically, comma-separated.
        var error = Assert.Throws<ArgumentException>(() => ReportWriterRegistry.CreateDefault().Get("pdf"));
        Assert.Contains("'pdf'", error.Message);
        Assert.Contains("csv, cyclonedx, html, json, junit, md, sarif, spdx", error.Message);
    }

    [Fact]
    public async Task Csv_QuotesCommasQuotesAndNewlines()
    {
        using var stream = new MemoryStream();
        // The title holds a comma and double quotes and the message a bare LF, the three cases
        // that force CSV quoting.
        await new CsvReportWriter().WriteAsync(Result(F("R-1", Severity.High, "a, \"b\"", "plain.cs", "line1\nline2")), new ReportOptions(), stream, CancellationToken.None);

        // Splitting on CRLF keeps the row whole because the newline inside the message is a bare
        // LF.
        var row = Encoding.UTF8.GetString(stream.ToArray()).Split("\r\n")[1];
        // Quoted fields wrap the value in double quotes and double each inner quote; "medium"
        // comes from the confidence F leaves unset, and the three empty fields stay in place
        // before the fingerprint.
        Assert.Equal("high,sast,R-1,\"a, \"\"b\"\"\",plain.cs,7,3,medium,\"line1\nline2\",,,,fp-R-1", row);
    }

    [Fact]
    public async Task SnippetsOff_NoFormatWritesTheSnippet()
    {
        // The loop checks every registered format, so a writer added later is covered without
        // changing the test.
        foreach (var format in ReportWriterRegistry.CreateDefault().Formats)
        {
            using var stream = new MemoryStream();
            await ReportWriterRegistry.CreateDefault().Get(format).WriteAsync(Result(F("R-1", Severity.High, "t", "a.cs")), new ReportOptions { IncludeSnippets = false }, stream, CancellationToken.None);
            // Only the snippet contains SELECT, so any occurrence means the snippet was written.
            Assert.DoesNotContain("SELECT", Encoding.UTF8.GetString(stream.ToArray()));
        }
    }

    [Fact]
    public async Task Deterministic_WritesSameBytesTwice_WallClockUsesGeneratedAt()
    {
        var result = Result(F("R-1", Severity.Low, "t", "a.cs"));
        async Task<byte[]> Write(IReportWriter writer, ReportOptions options)
        {
            using var stream = new MemoryStream();
            await writer.WriteAsync(result, options, stream, CancellationToken.None);
            return stream.ToArray();
        }

        foreach (var format in ReportWriterRegistry.CreateDefault().Formats)
        {
            var writer = ReportWriterRegistry.CreateDefault().Get(format);
            // Two writes with default options must match byte for byte; for CycloneDX this
            // includes the UUID serial number and the timestamp.
            Assert.Equal(await Write(writer, new ReportOptions()), await Write(writer, new ReportOptions()));
        }
        // With determinism off, GeneratedAt supplies the time the writer prints.
        var wallClock = new ReportOptions { Deterministic = false, GeneratedAt = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.Zero) };
        var bom = Encoding.UTF8.GetString(await Write(new CycloneDxReportWriter(), wallClock));
        // The space after the colon shows the JSON is written indented.
        Assert.Contains("\"timestamp\": \"2024-05-06T07:08:09Z\"", bom);
        // The wall-clock output must differ from the default output, so the default does not use
        // GeneratedAt.
        Assert.NotEqual(await Write(new CycloneDxReportWriter(), new ReportOptions()), Encoding.UTF8.GetBytes(bom));
    }
}
