/*
 * Converts severity, confidence, category and diagnostic-severity enums to fixed lowercase
 * strings, and parses text back into those enums case-insensitively after trimming, with FromWire
 * giving a fallback for severity.
 */
namespace TelvoRix.Core.Model;

/// <summary>Stable wire representations for severity values.</summary>
public static class SeverityExtensions
{
    /// <summary>
    /// Any value without its own arm, including Info or an undefined cast number, becomes "info".
    /// </summary>
    public static string ToWire(this Severity severity) => severity switch
    {
        Severity.Critical => "critical",
        Severity.High => "high",
        Severity.Medium => "medium",
        Severity.Low => "low",
        _ => "info",
    };

    public static string ToWire(this Confidence confidence) => confidence switch
    {
        Confidence.High => "high",
        Confidence.Medium => "medium",
        _ => "low",
    };

    /// <summary>
    /// Categories without their own arm become "configuration".
    /// </summary>
    public static string ToWire(this FindingCategory category) => category switch
    {
        FindingCategory.Sast => "sast",
        FindingCategory.Secrets => "secrets",
        FindingCategory.Dependency => "dependency",
        FindingCategory.License => "license",
        FindingCategory.Iac => "iac",
        _ => "configuration",
    };

    public static string ToWire(this DiagnosticSeverity severity) => severity switch
    {
        DiagnosticSeverity.Error => "error",
        DiagnosticSeverity.Warning => "warning",
        _ => "info",
    };

    public static bool TryParseSeverity(string? value, out Severity severity)
    {
        // This preset survives only for null or whitespace input, since the short-circuit skips
        // Enum.TryParse; a failed parse overwrites it with the enum's default value.
        severity = Severity.Info;
        return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value.Trim(), ignoreCase: true, out severity);
    }

    public static bool TryParseConfidence(string? value, out Confidence confidence)
    {
        confidence = Confidence.Medium;
        return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value.Trim(), ignoreCase: true, out confidence);
    }

    public static bool TryParseCategory(string? value, out FindingCategory category)
    {
        category = FindingCategory.Sast;
        return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value.Trim(), ignoreCase: true, out category);
    }

    /// <summary>
    /// Unparseable or blank text yields Info rather than failing; " HIGH " reads as High.
    /// </summary>
    public static Severity FromWire(string? value)
        => TryParseSeverity(value, out var severity) ? severity : Severity.Info;
}
