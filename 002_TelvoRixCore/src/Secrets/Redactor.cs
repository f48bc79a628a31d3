using System.Text;
using System.Text.RegularExpressions;
using TelvoRix.Core.Engine;

namespace TelvoRix.Core.Secrets;

/// <summary>
/// Secure redaction. Secret-pattern matches are masked before the text is passed on.
/// The helpers here are the single source of masking.
/// </summary>
public static class Redactor
{
    public const string Mask = "***REDACTED***";

    /// <summary>Masks a raw secret value if we ever hold one (we should not, but defense-in-depth).</summary>
    public static string MaskSecret(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return Mask;
        }
        // Values of eight characters or fewer are fully masked, since a four-character prefix
        // would expose half or more of them.
        if (value.Length <= 8)
        {
            return Mask;
        }
        // A longer value keeps its first four characters for recognition, for example
        // "abcd…***REDACTED***".
        return value[..4] + "…" + Mask;
    }

    /// <summary>Replaces every secret-pattern match in the text with the redacted form.</summary>
    public static string RedactText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        string redacted = text;
        foreach (SecretPattern pattern in SecretPatterns.All)
        {
            // Patterns that fail to compile are skipped, so redaction continues with the remaining
            // patterns.
            if (SafeRegex.TryCreate(pattern.Regex, RegexOptions.CultureInvariant, out var regex, out _) && regex is not null)
            {
                // Each pattern runs on the output of the previous one, so already masked text is
                // scanned again by later patterns.
                redacted = regex.Replace(redacted, match => MaskSecret(match.Value));
            }
        }
        return redacted;
    }

    /// <summary>Replaces a specific value with the redacted form (and also scans for any other patterns).</summary>
    public static string RedactLine(string line, string secretValue)
    {
        if (string.IsNullOrEmpty(line))
        {
            // Null input yields an empty string here, unlike RedactText, which returns its input
            // unchanged.
            return string.Empty;
        }
        string stripped = line;
        if (!string.IsNullOrEmpty(secretValue))
        {
            // The known value is masked first by exact ordinal match, then the pattern scan
            // catches any other secrets on the line.
            stripped = stripped.Replace(secretValue, MaskSecret(secretValue), StringComparison.Ordinal);
        }
        return RedactText(stripped);
    }

    /// <summary>Trims the text to maxLength characters, appending an ellipsis when it was cut.</summary>
    public static string Truncate(string text, int maxLength = 200)
    {
        if (text.Length <= maxLength)
        {
            return text;
        }
        var builder = new StringBuilder(text[..maxLength]);
        builder.Append('…');
        return builder.ToString();
    }
}
