using System.Collections.Concurrent;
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
