using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TelvoRix.Core.Engine;

/// <summary>
/// Stable identity for a finding so teams can suppress and baseline it across runs.
/// Line numbers are excluded: inserting code above a finding must not resurface it.
/// </summary>
public static class Fingerprint
{
    public static string Compute(string ruleId, string relativePath, string evidence)
    {
        var normalized = Normalize(evidence);
        var input = string.Concat(
            ruleId, "\u001f",
            relativePath.Replace('\\', '/'), "\u001f",
            normalized);

        // Unit separator between fields stops "a"+"bc" and "ab"+"c" from hashing alike.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // Only the first 8 hash bytes are kept: "fp-" plus 16 lowercase hex characters.
        return "fp-" + Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>
    /// Per-occurrence identity. <see cref="Compute"/> is deliberately path+rule+content only;
    /// on a file with byte-identical repeated lines that collides every occurrence into one id
    /// and a baseline/suppression of the first would silently mask the rest. This qualifies the
    /// base identity by an occurrence ordinal, applied in the result normalizer over deterministic
    /// (file, line)-sorted order so the assignment is stable across runs without entering the dedup
    /// key (which may legitimately merge duplicates). Ordinal 0 keeps the base id unchanged, so
    /// distinct findings and non-colliding identity are byte-for-byte preserved.
    /// </summary>
    public static string Disambiguate(string fingerprint, int occurrence)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(occurrence);
        if (occurrence == 0) return fingerprint;
        // Hashing the base id again keeps the output shape identical to Compute while making each
        // ordinal distinct.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            fingerprint + "\u001f#" + occurrence.ToString(CultureInfo.InvariantCulture)));
        return "fp-" + Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>
    /// Trims the ends and collapses each whitespace run, including newlines and tabs, to one space,
    /// so "a \t\n b" becomes "a b".
    /// </summary>
    public static string Normalize(string evidence)
    {
        if (string.IsNullOrEmpty(evidence)) return string.Empty;

        var builder = new StringBuilder(evidence.Length);
        var previousWasSpace = false;
        foreach (var c in evidence.Trim())
        {
            if (char.IsWhiteSpace(c))
            {
                if (!previousWasSpace) builder.Append(' ');
                previousWasSpace = true;
            }
            else
            {
                builder.Append(c);
                previousWasSpace = false;
            }
        }
        return builder.ToString();
    }
}
