using System.Text.Json.Serialization;

namespace TelvoRix.Core.Model;

/// <summary>
/// A third-party package discovered in a manifest or lockfile, the unit of input to SCA.
/// </summary>
public sealed record DependencyComponent
{
    public required string Name { get; init; }

    public required string Version { get; init; }

    /// <summary>Package ecosystem, e.g. <c>npm</c>, <c>nuget</c>, <c>pypi</c>, <c>maven</c>, <c>go</c>, <c>cargo</c>.</summary>
    public required string Ecosystem { get; init; }

    /// <summary>
    /// Null means no licence was found, and the licence checks skip such components.
    /// </summary>
    public string? License { get; init; }

    /// <summary><c>True</c> when declared directly, <c>false</c> for a transitive dependency.</summary>
    public bool IsDirect { get; init; }

    /// <summary>Package URL, the interchange identifier used by CycloneDX and intel feeds.</summary>
    [JsonIgnore]
    public string Purl => $"pkg:{Ecosystem}/{Name}@{Version}".ToLowerInvariant();

    public string? ManifestPath { get; init; }

    /// <summary>
    /// Names of this package's dependencies. The default is empty, never null.
    /// </summary>
    public IReadOnlyList<string> Dependencies { get; init; } = [];
}
