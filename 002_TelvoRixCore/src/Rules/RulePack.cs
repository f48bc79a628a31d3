using TelvoRix.Core.Model;

namespace TelvoRix.Core.Rules;

/// <summary>
/// A versioned, optionally signed bundle of rules - the unit that ships to every engineer
/// and in offline installers.
/// </summary>
public sealed record RulePack(
    string Name,
    string Version,
    string Hash,
    bool Signed,
    string Source,
    IReadOnlyList<RuleDefinition> Rules)
{
    /// <summary>Non-fatal load/verify issues.</summary>
    public IReadOnlyList<string> Diagnostics { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Summary copy that carries only the rule count, not the rules themselves.
    /// </summary>
    public RulePackInfo ToInfo() => new(Name, Version, Hash, Signed, Source, Rules.Count);
}
