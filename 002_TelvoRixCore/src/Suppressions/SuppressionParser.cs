using System.Globalization;
using TelvoRix.Core.Engine;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Suppressions;

/// <summary>
/// Parses suppression comments of the form:
/// <c>&lt;comment-token&gt; 6source-ignore [RULE[,RULE…]] [expires=yyyy-MM-dd] [reason=…] [free text]</c>.
/// Examples: <c>// 6source-ignore SEC-SECRET-001 reason=test fixture</c>,
/// <c># 6source-ignore SEC-DANGER-RCE expires=2026-09-30</c>.
/// Every <see cref="Suppression"/> is reported (including expired ones) so the scanner can flag expired suppressions.
/// </summary>
public static class SuppressionParser
{
    public const string Marker = "6source-ignore";

    /// <summary>Legacy 6Sentinel marker, accepted so existing codebases keep working.</summary>
    public const string LegacyMarker = "sentinel-ignore";

    public static IReadOnlyList<Suppression> Parse(TextContent text, DateOnly today)
    {
        var suppressions = new List<Suppression>();
        for (int lineNo = 1; lineNo <= text.LineCount; lineNo++)
        {
            string raw = text.GetLine(lineNo);
            // The current marker is tried first; the legacy one is only looked for when the
            // current one is absent from the line.
            int markerIndex = raw.IndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            int markerLength = Marker.Length;
            if (markerIndex < 0)
            {
                markerIndex = raw.IndexOf(LegacyMarker, StringComparison.OrdinalIgnoreCase);
                markerLength = LegacyMarker.Length;
            }
            if (markerIndex < 0)
            {
                continue;
            }

            string rest = raw[(markerIndex + markerLength)..].Trim();
            // Allow optional colon after the marker (e.g. "6source-ignore: RULE-ID")
            if (rest.StartsWith(':'))
            {
                rest = rest[1..].Trim();
            }
            if (rest.Length == 0)
            {
                // bare "6source-ignore" → suppress anything (treated as wildcard)
                suppressions.Add(new Suppression("*", lineNo, null, null, false));
                continue;
            }

            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Only the first token holds rule ids, comma separated; a token like "," yields none
            // and falls back to the wildcard, as does a first token that is an option ("reason=…").
            int firstOption = parts[0].Contains('=') ? 0 : 1;
            string[] ruleIds = firstOption == 0 ? [] : parts[0].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (ruleIds.Length == 0)
            {
                ruleIds = ["*"];
            }

            string? reason = null;
            DateOnly? expires = null;
            var extra = new List<string>();
            for (int i = firstOption; i < parts.Length; i++)
            {
                string part = parts[i];
                if (part.StartsWith("expires=", StringComparison.OrdinalIgnoreCase))
                {
                    // An unparseable date is silently ignored, leaving the suppression without an
                    // expiry rather than rejecting it.
                    if (DateOnly.TryParse(part["expires=".Length..], CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                    {
                        expires = parsedDate;
                    }
                }
                else if (part.StartsWith("reason=", StringComparison.OrdinalIgnoreCase))
                {
                    // The value after "reason=" and any loose words are joined in order with
                    // single spaces, so "reason=test fixture" gives "test fixture".
                    extra.Add(part["reason=".Length..]);
                }
                else
                {
                    extra.Add(part);
                }
            }
            if (extra.Count > 0)
            {
                reason = string.Join(' ', extra);
            }

            // A suppression expiring today still applies; it is expired only from the following
            // day.
            bool expired = expires.HasValue && expires.Value < today;
            foreach (string ruleId in ruleIds)
            {
                // One entry per rule id, each sharing the same reason and expiry, so "A,B"
                // produces two suppressions on this line.
                suppressions.Add(new Suppression(ruleId, lineNo, reason, expires, expired));
            }
        }
        return suppressions;
    }

    /// <summary>True when the finding is covered by a non-expired suppression; reason returns the matching suppression's reason.</summary>
    public static bool IsSuppressed(IReadOnlyList<Suppression> suppressions, Finding finding, out string? reason)
    {
        foreach (Suppression suppression in suppressions)
        {
            // Expired entries are kept in the list for reporting but never suppress; the first
            // matching entry supplies the reason.
            if (!suppression.Expired && suppression.Matches(finding))
            {
                reason = suppression.Reason;
                return true;
            }
        }
        reason = null;
        return false;
    }
}
