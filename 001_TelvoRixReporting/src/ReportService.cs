using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;

namespace TelvoRix.Reporting;

/// <summary>Severity, URI, UUID, and timestamp helpers shared by the report writers. The fixed
/// timestamp and derived identifiers keep report bytes reproducible across runs.</summary>
public static class ReportFormat
{
    /// <summary>Shared information URI embedded in generated tool metadata.</summary>
    public const string InformationUri = "https://scanner.example";

    /// <summary>Deterministic timestamp used to keep generated artifacts reproducible.</summary>
    public static readonly DateTimeOffset FixedTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>The deterministic reporting order: by file, then start line, start column, rule, and
    /// fingerprint.</summary>
    public static string SortKey(Finding finding) => string.Join('\u001f', new[]
    {
        finding.Location.File,
        finding.Location.StartLine.ToString("D8", CultureInfo.InvariantCulture),
        finding.Location.StartColumn.ToString("D8", CultureInfo.InvariantCulture),
        finding.RuleId,
        finding.Fingerprint
    });

    /// <summary>A new enumeration of <paramref name="findings" /> in deterministic reporting
    /// order.</summary>
    public static IEnumerable<Finding> Ordered(IEnumerable<Finding> findings) =>
        findings.OrderBy(SortKey, StringComparer.Ordinal);

    /// <summary>Converts a severity tier to the GitHub <c>security-severity</c> string value.</summary>
    public static string SecuritySeverity(Severity severity) => severity switch
    {
        Severity.Critical => "9.5",
        Severity.High => "8.0",
        Severity.Medium => "5.5",
        Severity.Low => "3.0",
        _ => "0.0"
    };

    /// <summary>Converts a severity tier to a SARIF <c>level</c> string (<c>error</c>,
    /// <c>warning</c>, or <c>note</c>).</summary>
    public static string SarifLevel(Severity severity) => severity switch
    {
        Severity.Critical or Severity.High => "error",
        Severity.Medium => "warning",
        _ => "note"
    };

    /// <summary>A deterministic UUID derived from <paramref name="seed" /> by hashing and applying
    /// RFC 4122 version-4 variant bits.</summary>
    public static string DeterministicUuid(string seed)
    {
        // The same seed always hashes to the same bytes, which keeps identifiers reproducible
        // across runs. Seeds with different text give different UUIDs unless the truncated hashes
        // collide.
        byte[] data = SHA256.HashData(Encoding.UTF8.GetBytes(seed))[..16];
        // Setting the high nibble of byte 7 to 4 marks version 4. Guid's byte-array constructor
        // reads the first three fields little-endian, so this byte lands in the version position
        // of the text form.
        data[7] = (byte)((data[7] & 0x0f) | 0x40);
        // Forcing the top two bits of byte 8 to 10 sets the RFC 4122 variant. Only 16 of the 32
        // hash bytes are kept, so equal seeds always give equal UUIDs.
        data[8] = (byte)((data[8] & 0x3f) | 0x80);
        return new Guid(data).ToString("D", CultureInfo.InvariantCulture);
    }

    /// <summary>Produces a web-safe relative URI from a source path by escaping each segment and
    /// unifying separators on <c>/</c>.</summary>
    public static string ToUri(string path)
    {
        // Null and empty paths both map to an empty URI rather than throwing.
        if (string.IsNullOrEmpty(path)) return string.Empty;
        // Backslashes become forward slashes before splitting, so "a\b c" yields segments "a" and
        // "b c". Empty segments from leading, trailing or doubled separators are kept, so the
        // slashes survive the join.
        string[] parts = path.Replace('\\', '/').Split('/');
        for (int index = 0; index < parts.Length; index++)
            parts[index] = Uri.EscapeDataString(parts[index]);
        return string.Join('/', parts);
    }

    /// <summary>Convenience formatter for the wire severity label.</summary>
    public static string SeverityLabel(Severity severity) => severity.ToWire();

    /// <summary>Total findings, including suppressed ones; every report shows the whole picture, with
    /// suppression marked per finding.</summary>
    public static int Total(ScanResult result) => result.Findings.Count;

    /// <summary>
    /// The components in the JSON report's order, and the seed of a bill of materials' unique id:
    /// derived from the format, the name, the time and the contents, so it is fixed when
    /// deterministic and new for each wall-clock run.
    /// </summary>
    public static (List<DependencyComponent> Components, string Timestamp, string Seed) Sbom(string format, ScanResult result, ReportOptions options)
    {
        var components = result.Components
            .OrderBy(component => component.Ecosystem, StringComparer.Ordinal)
            .ThenBy(component => component.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(component => component.Version, StringComparer.Ordinal)
            .ToList();
        string timestamp = options.EffectiveTimestamp.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        return (components, timestamp, string.Join('\n', new[] { format, options.BaseName, timestamp }.Concat(components.Select(component => component.Purl))));
    }
}

/// <summary>Maps a report format name to its <see cref="IReportWriter" /> and exposes the set of
/// known formats.</summary>
public sealed class ReportWriterRegistry
{
    private readonly Dictionary<string, IReportWriter> _writers;

    /// <summary>Creates a registry from <paramref name="writers" />; format names resolve
    /// case-insensitively and a later writer with the same format replaces an earlier one.</summary>
    public ReportWriterRegistry(IEnumerable<IReportWriter> writers)
    {
        _writers = new Dictionary<string, IReportWriter>(StringComparer.OrdinalIgnoreCase);
        // Indexer assignment lets a later writer with the same format name, compared
        // case-insensitively, silently replace an earlier one instead of throwing on a duplicate
        // key.
        foreach (IReportWriter writer in writers) _writers[writer.Format] = writer;
    }

    /// <summary>A registry seeded with every built-in report writer.</summary>
    public static ReportWriterRegistry CreateDefault() => new(new IReportWriter[]
    {
        new SarifReportWriter(),
        new JsonReportWriter(),
        new HtmlReportWriter(),
        new MarkdownReportWriter(),
        new JUnitReportWriter(),
        new CsvReportWriter(),
        new CycloneDxReportWriter(),
        new SpdxReportWriter(),
    });

    /// <summary>All registered format names, in sorted order.</summary>
    public IReadOnlyCollection<string> Formats => _writers.Keys.OrderBy(static key => key, StringComparer.Ordinal).ToList();

    /// <summary>Tries to resolve the writer for <paramref name="format" />.</summary>
    public bool TryGet(string format, out IReportWriter? writer) => _writers.TryGetValue(format.Trim(), out writer);

    /// <summary>The writer for <paramref name="format" />.</summary>
    /// <exception cref="ArgumentException">Thrown when the format is unknown; the message lists the
    /// known formats.</exception>
    public IReportWriter Get(string format)
    {
        if (!TryGet(format, out IReportWriter? writer))
        {
            // The message lists every registered name so the caller can correct the request.
            throw new ArgumentException($"Unknown report format '{format}'. Known formats: {string.Join(", ", Formats)}.", nameof(format));
        }

        // TryGet returned true, so the dictionary held a non-null writer for this key.
        return writer!;
    }
}

/// <summary>A single materialised report artifact: its format, written file path, and payload
/// size.</summary>
/// <param name="Format">The serialization format of the report.</param>
/// <param name="Path">The fully qualified path where the artifact was written.</param>
/// <param name="Bytes">The serialized report size in bytes.</param>
public sealed record ReportArtifact(string Format, string Path, long Bytes);

/// <summary>Writes a scan result through a set of <see cref="IReportWriter" />s into an output
/// directory, producing a <see cref="ReportArtifact" /> per format.</summary>
public sealed class ReportService
{
    private readonly IFileSystem _fileSystem;
    private readonly ReportWriterRegistry _registry;

    /// <summary>
    /// Creates a report service that writes files through the supplied filesystem and writer registry.
    /// </summary>
    /// <param name="fileSystem">Filesystem abstraction used to create the output directory and write each artifact as a complete byte array.</param>
    /// <param name="registry">Optional registry; defaults to <see cref="ReportWriterRegistry.CreateDefault" /> when <see langword="null" />.</param>
    public ReportService(IFileSystem fileSystem, ReportWriterRegistry? registry = null)
    {
        _fileSystem = fileSystem;
        // Passing null gets every built-in writer.
        _registry = registry ?? ReportWriterRegistry.CreateDefault();
    }

    /// <summary>
    /// Writes every requested format as a complete byte array into <paramref name="outputDirectory" />, creating it first.
    /// </summary>
    /// <param name="result">The scan result to serialise.</param>
    /// <param name="formats">Requested report format names; an empty set returns an empty array without touching the filesystem.</param>
    /// <param name="outputDirectory">Directory that receives the artifacts; created if missing.</param>
    /// <param name="options">Report options applied to every writer.</param>
    /// <param name="cancellationToken">Cancellation token forwarded to each writer.</param>
    /// <returns>The materialised artifacts, one per requested format, in input order.</returns>
    public async Task<IReadOnlyList<ReportArtifact>> WriteAsync(ScanResult result, IReadOnlyList<string> formats, string outputDirectory, ReportOptions options, CancellationToken cancellationToken = default)
    {
        // Returning before CreateDirectory means an empty request never creates the output folder.
        if (formats.Count == 0)
        {
            return Array.Empty<ReportArtifact>();
        }

        var artifacts = new List<ReportArtifact>(formats.Count);
        // The directory is created once, before any writer runs, so every artifact path below
        // already has its parent folder.
        _fileSystem.CreateDirectory(outputDirectory);
        foreach (string format in formats)
        {
            // An unknown name throws here. Formats earlier in the list have already been written
            // to disk by then and stay there.
            IReportWriter writer = _registry.Get(format);
            // Two requested names that resolve to the same writer produce the same path. The later
            // write overwrites the earlier file, but both artifacts are still returned.
            string path = Path.Combine(outputDirectory, writer.FileName(options.BaseName));
            // The report is rendered fully in memory before the file is touched, so a writer that
            // fails or is cancelled leaves no partial file for its format.
            await using var buffer = new MemoryStream();
            await writer.WriteAsync(result, options, buffer, cancellationToken).ConfigureAwait(false);
            byte[] bytes = buffer.ToArray();
            _fileSystem.WriteAllBytes(path, bytes);
            // The artifact records the writer's own format name rather than the requested
            // spelling, so "SARIF" and " sarif " report identically. Bytes is the exact length
            // that was written.
            artifacts.Add(new ReportArtifact(writer.Format, path, bytes.LongLength));
        }

        return artifacts;
    }
}
