/*
 * Reads a YAML policy through the file system abstraction into an immutable record whose defaults
 * are a High fail threshold, empty lists and unset finding caps. Load parses the text once,
 * returns Default when no map can be built, and otherwise fills each field from its key before
 * attaching the parsed severity overrides.
 */
using TelvoRix.Core.Abstractions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Policy;

/// <summary>
/// The governance policy all engineer tooling follows. Gates the exit code on signal worth
/// stopping for (high and above by default). Medium and low still report but don't fail.
/// </summary>
public sealed record PolicyDocument
{
    public Severity FailOn { get; init; } = Severity.High;
    public int? MaxFindings { get; init; }
    public int? MaxNewFindings { get; init; }
    public IReadOnlyList<string> ForbiddenLicenses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> AllowedLicenses { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> IgnoreRules { get; init; } = Array.Empty<string>();
    public IReadOnlyDictionary<string, Severity> SeverityOverrides { get; init; } =
        new Dictionary<string, Severity>(StringComparer.OrdinalIgnoreCase);

    public bool RequireSbom { get; init; }

    /// <summary>
    /// One shared instance; every property is init-only, so callers derive variants with a
    /// with-expression instead of changing it.
    /// </summary>
    public static PolicyDocument Default { get; } = new();

    /// <summary>Load a policy document; unparsable content yields the default.</summary>
    public static PolicyDocument Load(IFileSystem fileSystem, string path, out string? error)
    {
        error = null;
        var map = YamlMap.FromText(fileSystem.ReadAllText(path), out error);
        if (map is null)
        {
            // The parse error stays in the out parameter, so callers can report it and still get a
            // usable policy.
            return Default;
        }

        // A missing or unrecognised fail_on falls back to High, and an absent require_sbom means
        // false.
        var document = new PolicyDocument
        {
            FailOn = SeverityExtensions.TryParseSeverity(map.GetString("fail_on"), out var fail) ? fail : Severity.High,
            MaxFindings = map.GetInt("max_findings"),
            MaxNewFindings = map.GetInt("max_new_findings"),
            ForbiddenLicenses = map.GetStringList("forbidden_licenses"),
            AllowedLicenses = map.GetStringList("allowed_licenses"),
            IgnoreRules = map.GetStringList("ignore_rules"),
            SeverityOverrides = new Dictionary<string, Severity>(StringComparer.OrdinalIgnoreCase),
            RequireSbom = map.GetBool("require_sbom") ?? false
        };

        var overrides = new Dictionary<string, Severity>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in map.GetStringMap("severity_overrides"))
        {
            if (SeverityExtensions.TryParseSeverity(entry.Value, out var severity))
            {
                // Keys compare case-insensitively, so "R1: high" and "r1: low" become one entry
                // holding whichever the map yields last; values that fail to parse are skipped.
                overrides[entry.Key] = severity;
            }
        }

        // Swaps the empty placeholder dictionary set above for the filled one.
        return document with { SeverityOverrides = overrides };
    }
}
