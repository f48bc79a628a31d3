/*
 * Heuristic filters that decide whether a regex hit looks like a real secret. IsPlaceholder
 * rejects dummy and templated values, and Validate applies a shape check chosen by the
 * SecretValidator value. ShannonEntropy together with EntropyThreshold scores how random a string
 * is. SecretsScanner calls IsPlaceholder before Validate on each hit, and uses the entropy pair
 * directly for its generic assignment pass.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace TelvoRix.Core.Secrets;

public static class SecretValidators
{
    /// <summary>
    /// Looked up case-insensitively against the trimmed, unquoted value, so "ChangeMe" and
    /// "CHANGEME" both count.
    /// </summary>
    private static readonly HashSet<string> Placeholders = new(StringComparer.OrdinalIgnoreCase)
    {
        "changeme", "change_me", "change-me", "password", "passwd", "secret", "token", "apikey", "api_key",
        "your_api_key", "your-api-key", "example", "sample", "dummy", "placeholder", "test", "testing", "todo",
        "fixme", "none", "null", "undefined", "redacted", "xxx", "xxxxxxxx", "0000000000", "1234567890",
        "abcdefghij", "insert_key_here", "your_token_here"
    };

    public static bool IsPlaceholder(string value)
    {
        // Whitespace is trimmed first, then quotes and backticks, so ' "token" ' becomes token and
        // is treated as a placeholder. A value that is empty after trimming is also a placeholder.
        var trimmed = value.Trim().Trim('"', '\'', '`');

        if (trimmed.Length == 0 || Placeholders.Contains(trimmed))
        {
            return true;
        }

        var lower = trimmed.ToLowerInvariant();

        // Catches template markers such as your_key, <KEY>, ${VAR} or $VAR, {{var}}, and ***
        // masks. A '%' counts only at the start, as in %VAR%.
        if (lower.Contains("your_", StringComparison.Ordinal)
            || lower.Contains("your-", StringComparison.Ordinal)
            || lower.Contains('<')
            || lower.Contains('$')
            || lower.Contains("{{", StringComparison.Ordinal)
            || lower.Contains("***", StringComparison.Ordinal)
            || lower.StartsWith('$')
            || lower.StartsWith('%'))
        {
            return true;
        }

        return trimmed.Distinct().Count() <= 2; // e.g. aaaaaaaa or 00000000.
    }

    /// <summary>
    /// Unknown enum values and None accept the value. Every check except PrivateKeyBlock trims
    /// first. For AwsAccessKeyId, the value must be exactly 20 characters: four uppercase letters,
    /// then 16 uppercase letters or digits.
    /// </summary>
    public static bool Validate(SecretValidator validator, string value, Match match)
        => validator switch
        {
            SecretValidator.None => true,
            SecretValidator.AwsAccessKeyId => Regex.IsMatch(value.Trim(), "^[A-Z]{4}[0-9A-Z]{16}$", RegexOptions.CultureInvariant),
            SecretValidator.GitHubToken => value.Trim().Length >= 20 && (value.Trim().StartsWith("ghp_", StringComparison.Ordinal) || value.Trim().StartsWith("gho_", StringComparison.Ordinal) || value.Trim().StartsWith("ghu_", StringComparison.Ordinal) || value.Trim().StartsWith("ghs_", StringComparison.Ordinal) || value.Trim().StartsWith("ghr_", StringComparison.Ordinal) || value.Trim().StartsWith("github_pat_", StringComparison.Ordinal)),
            SecretValidator.Jwt => IsJwt(value.Trim()),
            SecretValidator.SlackToken => value.Trim().StartsWith("xox", StringComparison.Ordinal),
            SecretValidator.StripeKey => value.Trim().StartsWith("sk_", StringComparison.Ordinal) || value.Trim().StartsWith("rk_", StringComparison.Ordinal),
            SecretValidator.GoogleApiKey => value.Trim().StartsWith("AIza", StringComparison.Ordinal) && value.Trim().Length >= 39,
            SecretValidator.PrivateKeyBlock => value.Contains("PRIVATE KEY", StringComparison.Ordinal),
            SecretValidator.SendGridKey => value.Trim().StartsWith("SG.", StringComparison.Ordinal) && value.Trim().Length >= 60,
            SecretValidator.NpmToken => value.Trim().StartsWith("npm_", StringComparison.Ordinal) && value.Trim().Length >= 40,
            SecretValidator.PyPiToken => value.Trim().StartsWith("pypi-", StringComparison.Ordinal) && value.Trim().Length >= 50,
            SecretValidator.GenericEntropy => ShannonEntropy(value.Trim()) >= EntropyThreshold(value.Trim().Length),
            _ => true
        };

    /// <summary>
    /// Requires exactly three dot-separated parts and a header of at least 8 characters. The
    /// signature and payload are not inspected.
    /// </summary>
    private static bool IsJwt(string candidate)
    {
        var parts = candidate.Split('.');

        if (parts.Length != 3 || parts[0].Length < 8)
        {
            return false;
        }

        // A real header decodes to a JSON object.
        try
        {
            // Bytes that are not valid UTF-8 still decode, with replacement characters, so only
            // malformed base64 raises the FormatException handled below.
            var header = Base64UrlDecode(parts[0]);
            return header.TrimStart().StartsWith('{');
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string Base64UrlDecode(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four. For example, length 10 gets (4 - 2) % 4 = 2 '=' characters,
        // and length 8 gets none. Length 9 gets three, which Convert rejects with a
        // FormatException.
        normalized = normalized.PadRight(normalized.Length + (4 - normalized.Length % 4) % 4, '=');
        return Encoding.UTF8.GetString(Convert.FromBase64String(normalized));
    }

    /// <summary>Shannon entropy in bits per character.</summary>
    public static double ShannonEntropy(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return 0;
        }

        var counts = new Dictionary<char, int>();

        foreach (var character in value)
        {
            // Counts occurrences of each distinct character; the probabilities below are these
            // counts divided by the total length.
            counts[character] = counts.TryGetValue(character, out var count) ? count + 1 : 1;
        }

        double entropy = 0;

        foreach (var count in counts.Values)
        {
            var probability = (double)count / value.Length;
            // Sums -p·log2(p). For example, "aabb" gives two probabilities of 0.5 and 1 bit, and
            // the maximum for n distinct characters is log2(n).
            entropy -= probability * Math.Log2(probability);
        }

        return entropy;
    }

    /// <summary>
    /// The required bits per character fall as length grows. For example, a 30-character value
    /// needs 3.7, and a 50-character value needs 3.4.
    /// </summary>
    public static double EntropyThreshold(int length) => length switch
    {
        >= 40 => 3.4,
        >= 24 => 3.7,
        >= 16 => 4.0,
        _ => 4.3
    };
}
