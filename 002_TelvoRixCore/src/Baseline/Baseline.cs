using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Baseline;

/// <summary>
/// One persisted finding inside <c>.telvorix-baseline.json</c>.
/// </summary>
public sealed record BaselineEntry(string Fingerprint, string RuleId, string File, int Line)
{
    /// <summary>Mandatory for new entries; <see langword="null" /> for legacy entries written before reasons were required.</summary>
    public string? Reason { get; init; }

    /// <summary>
    /// The day this entry stops suppressing. <see langword="null" /> suppresses indefinitely
    /// (legacy entries). Enterprise baselines STOP being evergreen: once expires has passed the
    /// entry no longer suppresses and the finding is reported again.
    /// </summary>
    public DateOnly? Expires { get; init; }
}

/// <summary>On-disk shape of the baseline file.</summary>
public sealed record BaselineDocument
{
    public int Version { get; init; } = 1;

    public string GeneratedUtc { get; init; } = string.Empty;

    /// <summary>Product version that wrote the file.</summary>
    public string ToolVersion { get; init; } = string.Empty;

    public List<BaselineEntry> Findings { get; init; } = [];
}

/// <summary>
/// Baseline/suppression support (docs/ux.md section 3.7). A committed file of known,
/// accepted findings; the fingerprint already ignores line drift, so entries survive
/// unrelated edits. <c>telvorix baseline</c> writes the file; <c>telvorix scan</c>
/// reports findings not in it and flags entries that no longer match anything.
/// </summary>
public sealed class Baseline
{
    /// <summary>
    /// Shared by Load, Save and ReadEntries so the read and write shapes always agree; null Reason
    /// and Expires are omitted on write.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly HashSet<string> _fingerprints;

    private Baseline(HashSet<string> fingerprints, string? path)
    {
        _fingerprints = fingerprints;
        Path = path;
    }

    /// <summary>
    /// Shared empty instance with no path; returned for missing, unreadable or corrupt files.
    /// </summary>
    public static Baseline Empty { get; } = new(new HashSet<string>(), null);

    public string? Path { get; }

    public int Count => _fingerprints.Count;

    public bool Contains(string fingerprint) => _fingerprints.Contains(fingerprint);

    /// <summary>
    /// Reads the baseline at <paramref name="path"/>. Returns <see cref="Empty"/> when the file
    /// is absent; a corrupt file is logged and treated as empty so a bad baseline never
    /// breaks a scan. Entries whose <c>expires</c> date has passed are EXCLUDED here, which
    /// makes suppression expire-aware in exactly one place for scan, gate, ci and sarif-diff.
    /// </summary>
    public static Baseline Load(IFileSystem fileSystem, string path, ILogger logger, TimeProvider? timeProvider = null)
    {
        try
        {
            if (!fileSystem.FileExists(path))
            {
                logger.LogWarning("Baseline file not found: {Path}", path);
                return Empty;
            }

            var json = fileSystem.ReadAllText(path);
            // A null document or a null Findings list (for example the JSON literal null) falls
            // through to Empty below.
            var document = JsonSerializer.Deserialize<BaselineDocument>(json, SerializerOptions);

            if (document?.Findings is null)
            {
                return Empty;
            }

            // Expiry is compared against the local calendar day, and an entry stays active through
            // its expires date; it lapses only once today is later than that date.
            var today = DateOnly.FromDateTime((timeProvider ?? TimeProvider.System).GetLocalNow().DateTime);
            // Ordinal comparison, so fingerprints differing only by case are distinct entries.
            var set = new HashSet<string>(StringComparer.Ordinal);
            var expiredCount = 0;
            foreach (var entry in document.Findings)
            {
                // Entries with no expires date never lapse and suppress indefinitely.
                if (entry.Expires is { } expires && expires < today)
                {
                    expiredCount++;
                    continue;
                }

                set.Add(entry.Fingerprint);
            }

            if (expiredCount > 0)
            {
                logger.LogWarning("{Count} baseline entry/entries expired and no longer suppress findings. Re-review and remove them.", expiredCount);
            }

            // Path is kept only for a successfully parsed file; Empty always carries a null Path.
            return new Baseline(set, path);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            logger.LogWarning("Ignoring unreadable baseline '{Path}': {Message}", path, ex.Message);
            return Empty;
        }
    }

    /// <summary>
    /// Writes the fingerprints of every finding in <paramref name="result"/> as the new
    /// baseline, replacing any existing file.
    /// </summary>
    public static void Save(IFileSystem fileSystem, string path, ScanResult result)
    {
        // Preserve each finding's reason and expires across a re-baseline: re-running the
        // baseline command after expiry (the CI nag) must not wipe who accepted a finding and why.
        var previous = ReadEntries(fileSystem, path);

        // Entries are sorted by file, then line, then rule so rewrites of an unchanged result
        // produce identical JSON and small diffs.
        var document = new BaselineDocument
        {
            Version = 1,
            GeneratedUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            ToolVersion = result.ToolVersion,
            Findings = result.Findings
                .OrderBy(finding => finding.Location.File, StringComparer.Ordinal)
                .ThenBy(finding => finding.Location.StartLine)
                .ThenBy(finding => finding.RuleId, StringComparer.Ordinal)
                .Select(finding =>
                {
                    // A finding absent from the previous file gets a null reason and expiry, and
                    // WhenWritingNull omits both keys from the output.
                    previous.TryGetValue(finding.Fingerprint, out var kept);
                    return new BaselineEntry(finding.Fingerprint, finding.RuleId, finding.Location.File, finding.Location.StartLine)
                    {
                        Reason = kept?.Reason,
                        Expires = kept?.Expires,
                    };
                })
                .ToList(),
        };

        // A bare file name yields an empty directory, so no directory is created and the write
        // goes to the current directory.
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            fileSystem.CreateDirectory(directory);
        }

        fileSystem.WriteAllText(path, JsonSerializer.Serialize(document, SerializerOptions));
    }

    // Existing baseline entries by fingerprint, read WITHOUT the expiry filter, so Save can
    // carry reason/expires forward across a delta rebaseline.
    private static Dictionary<string, BaselineEntry> ReadEntries(IFileSystem fileSystem, string path)
    {
        try
        {
            if (!fileSystem.FileExists(path))
            {
                return new Dictionary<string, BaselineEntry>();
            }

            var document = JsonSerializer.Deserialize<BaselineDocument>(fileSystem.ReadAllText(path), SerializerOptions);
            // Duplicate fingerprints in the old file keep the first entry's reason and expiry; a
            // missing or corrupt file just carries nothing forward.
            return document?.Findings is null
                ? new Dictionary<string, BaselineEntry>()
                : document.Findings.GroupBy(entry => entry.Fingerprint, StringComparer.Ordinal).ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new Dictionary<string, BaselineEntry>();
        }
    }
}
