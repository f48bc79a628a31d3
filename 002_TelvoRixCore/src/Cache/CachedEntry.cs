using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Cache;

/// <summary>
/// Per-file cache record; its findings are reused only while both the content hash and the rule
/// pack hash still match.
/// </summary>
internal sealed class CachedEntry
{
    public string Key { get; set; } = string.Empty;

    public string ContentHash { get; set; } = string.Empty;

    public string PackHash { get; set; } = string.Empty;

    public List<Finding> Findings { get; set; } = [];
}

/// <summary>
/// Persisted per-file result cache: a JSON array of <see cref="CachedEntry"/> keyed by scanner
/// and relative path. Scanners read and write it in parallel; the engine saves it once at the end.
/// </summary>
public sealed class ScanCache
{
    private readonly IFileSystem _fileSystem;
    private readonly string _path;
    private readonly ILogger _logger;
    private readonly ConcurrentDictionary<string, CachedEntry> _entries;
    private int _hits;

    private ScanCache(IFileSystem fileSystem, string path, ILogger logger, ConcurrentDictionary<string, CachedEntry> entries)
    {
        _fileSystem = fileSystem;
        _path = path;
        _logger = logger;
        _entries = entries;
    }

    /// <summary>Lookups served from the cache during this run.</summary>
    public int Hits => Volatile.Read(ref _hits);

    /// <summary>Loads the cache file; a missing or corrupt file starts an empty cache.</summary>
    public static ScanCache Create(IFileSystem fileSystem, string path, ILogger logger)
    {
        var entries = new ConcurrentDictionary<string, CachedEntry>(StringComparer.Ordinal);
        try
        {
            if (fileSystem.FileExists(path))
            {
                foreach (var entry in (JsonSerializer.Deserialize<List<CachedEntry?>>(fileSystem.ReadAllText(path)) ?? []).OfType<CachedEntry>())
                {
                    entries[entry.Key] = entry;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            logger.LogWarning("Ignoring unreadable scan cache '{Path}': {Message}", path, exception.Message);
        }

        return new ScanCache(fileSystem, path, logger, entries);
    }

    /// <summary>Lowercase hex SHA-256 of the UTF-8 text.</summary>
    public static string ComputeHash(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public bool TryGet(string scannerId, string relativePath, string contentHash, string packHash, out IReadOnlyList<Finding> findings)
    {
        if (_entries.TryGetValue(Key(scannerId, relativePath), out var entry)
            && string.Equals(entry.ContentHash, contentHash, StringComparison.Ordinal)
            && string.Equals(entry.PackHash, packHash, StringComparison.Ordinal))
        {
            Interlocked.Increment(ref _hits);
            findings = entry.Findings;
            return true;
        }

        findings = [];
        return false;
    }

    public void Set(string scannerId, string relativePath, string contentHash, string packHash, IReadOnlyList<Finding> findings)
    {
        var key = Key(scannerId, relativePath);
        _entries[key] = new CachedEntry { Key = key, ContentHash = contentHash, PackHash = packHash, Findings = [.. findings] };
    }

    /// <summary>Writes the cache; a write failure is logged, since a lost cache only costs a rescan.</summary>
    public void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                _fileSystem.CreateDirectory(directory);
            }

            _fileSystem.WriteAllText(_path, JsonSerializer.Serialize(_entries.Values.OrderBy(entry => entry.Key, StringComparer.Ordinal).ToList()));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning("Cannot write scan cache '{Path}': {Message}", _path, exception.Message);
        }
    }

    private static string Key(string scannerId, string relativePath) => scannerId + "|" + relativePath;
}
