using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelvoRix.Core.Abstractions;

namespace TelvoRix.Ai;

/// <summary>
/// One audited AI request. This is the answer to “what did your AI transmit about
/// my code” — it records the size, the redaction count and the cost, but never the
/// prompt content itself.
/// </summary>
public sealed class AiAuditEntry
{
    /// <summary>
    /// Round-trip "O" format in invariant culture, so entries sort and parse identically on every
    /// machine and locale.
    /// </summary>
    public string TimestampUtc { get; set; } = string.Empty;
    public string ProviderId { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }
    public double EstimatedCostUsd { get; set; }
    public int RedactionCount { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Append-only JSONL record of every AI call a project makes. Writing to the
/// <see cref="IFileSystem"/> abstraction keeps it deterministic and testable.
/// </summary>
public sealed class AiAuditLog
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads; WriteIndented stays
    /// false because each entry must fit on exactly one line of the JSONL file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private readonly IFileSystem _fileSystem;
    private readonly TimeProvider _time;
    private readonly string _path;
    private readonly object _gate = new();

    public AiAuditLog(IFileSystem fileSystem, TimeProvider time, string rootDirectory)
    {
        ArgumentNullException.ThrowIfNull(fileSystem);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        _fileSystem = fileSystem;
        _time = time;
        // The log always lives under the scanned project's own .6source folder, one file per
        // project root.
        _path = Path.Combine(rootDirectory, ".6source", "ai-audit.jsonl");
    }

    public string AuditFilePath => _path;

    public void Record(
        string providerId,
        string model,
        string operation,
        int inputTokens,
        int outputTokens,
        double estimatedCostUsd,
        int redactionCount,
        bool success,
        string? error = null)
    {
        // The entry carries counts and cost only; no prompt or reply text is ever passed into
        // Record.
        var entry = new AiAuditEntry
        {
            TimestampUtc = _time.GetUtcNow().UtcDateTime.ToString("O", CultureInfo.InvariantCulture),
            ProviderId = providerId,
            Model = model,
            Operation = operation,
            InputTokens = inputTokens,
            OutputTokens = outputTokens,
            EstimatedCostUsd = Math.Round(estimatedCostUsd, 6),
            RedactionCount = redactionCount,
            Success = success,
            Error = error
        };

        string? directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(directory))
        {
            _fileSystem.CreateDirectory(directory);
        }

        // Appending is done as read-whole-file, add line, write-whole-file through IFileSystem, so
        // the cost of each record grows with the log size; the lock keeps two concurrent writers
        // of this log from losing an entry.
        lock (_gate)
        {
            string existing = _fileSystem.FileExists(_path) ? _fileSystem.ReadAllText(_path) : string.Empty;
            var builder = new StringBuilder(existing.Length + 256);
            builder.Append(existing);
            // Repairs a file whose last line lacks its newline, for example after an interrupted
            // write, so the new entry never gets glued onto a partial line.
            if (builder.Length > 0 && builder[^1] != '\n')
            {
                builder.Append('\n');
            }

            builder.Append(JsonSerializer.Serialize(entry, Json)).Append('\n');
            _fileSystem.WriteAllText(_path, builder.ToString());
        }
    }

    public IReadOnlyList<AiAuditEntry> Read()
    {
        if (!_fileSystem.FileExists(_path))
        {
            return Array.Empty<AiAuditEntry>();
        }

        var entries = new List<AiAuditEntry>();
        // Blank lines are dropped; a line that is valid JSON but the literal null yields no entry
        // rather than a null element.
        foreach (string line in _fileSystem.ReadAllText(_path)
                     .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                var entry = JsonSerializer.Deserialize<AiAuditEntry>(line, Json);
                if (entry is not null)
                {
                    entries.Add(entry);
                }
            }
            catch (JsonException)
            {
                // A partial last line from an interrupted write must not break the log.
            }
        }

        return entries;
    }
}
