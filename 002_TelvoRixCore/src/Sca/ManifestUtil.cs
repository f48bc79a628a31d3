/*
 * Shared helpers for the manifest parsers: they reduce raw version and license strings to plain
 * values, read JSON strings defensively and map a token back to a line and column.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Sca;

internal static class ManifestUtil
{
    /// <summary>
    /// Captures the version after an optional leading bracket or parenthesis; the version must
    /// start with a digit, so "[1.2.3, 2.0)" gives 1.2.3.
    /// </summary>
    public static readonly Regex NuGetVersion = SafeRegex.Create("^\\s*(?:\\[|\\()?(?<version>[0-9][0-9A-Za-z\\.\\-\\+]*)");

    /// <summary>Best-effort line number for a token appearing in a manifest (1 when not found).</summary>
    public static (int Line, int Column) FindLine(TextContent text, string token)
    {
        if (string.IsNullOrEmpty(token)) return (1, 1);
        // Only the first ordinal occurrence counts, so a repeated token maps to its earliest
        // position.
        var offset = text.Text.IndexOf(token, StringComparison.Ordinal);
        return offset >= 0 ? text.GetLinePosition(offset) : (1, 1);
    }

    /// <summary>Normalizes version ranges such as <c>^4.17.21</c>, <c>~1.2</c>, or <c>&gt;=1.0.0 &lt;2</c> to a concrete version.</summary>
    public static string CleanVersion(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "0.0.0";
        // "^4.17.21" loses its caret here. For ">=1.0.0 <2" the leading > is not in the trim set,
        // so it survives this step; the split then keeps ">=1.0.0", and TrimStart reduces it to
        // 1.0.0.
        var value = raw.Trim().Trim('"', '\'', '^', '~', '=', ' ', '\t');
        var tokens = value.Split([' ', ',', '|'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        value = tokens.Length > 0 ? tokens[0] : value;
        value = value.TrimStart('>', '<', '=');
        var dash = value.IndexOf('-', StringComparison.Ordinal);
        // The dash is cut only when there is no dot, so 1.2.3-beta stays whole while 1-beta
        // becomes 1.
        if (dash > 0 && value.IndexOf('.') < 0) value = value[..dash];
        return value.Length > 0 ? value : "0.0.0";
    }

    /// <summary>Normalizes license expressions to a bare license identifier or expression string.</summary>
    public static string? NormalizeLicense(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var value = raw.Trim().Trim('"', '\'');
        return value.Length > 0 ? value : null;
    }

    public static bool IsObject(JsonElement element) => element.ValueKind == JsonValueKind.Object;

    public static string? JsonString(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public static bool LooksLikePackageName(string value)
    {
        var length = value.Length;
        // Accepts 1 to 219 characters with no space or tab.
        return length > 0 && length < 220 && !value.Contains(' ', StringComparison.Ordinal) && !value.Contains('\t', StringComparison.Ordinal);
    }
}
