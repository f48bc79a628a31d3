using TelvoRix.Core.Model;

namespace TelvoRix.Core.Suppressions;

/// <summary>A suppression comment bound to a source line.</summary>
/// <param name="RuleId">Rule id, or "*" for any rule.</param>
/// <param name="Line">The 1-based line the suppression is attached to.</param>
/// <param name="Reason">Optional free-text justification.</param>
/// <param name="Expires">Optional expiration date; past dates mean the suppression no longer applies.</param>
public sealed record Suppression(string RuleId, int Line, string? Reason, DateOnly? Expires, bool Expired)
{
    /// <summary>True when this suppression covers the finding (same rule, on its line or the next one).</summary>
    public bool Matches(Finding finding)
        => (RuleId == "*" || string.Equals(RuleId, finding.RuleId, StringComparison.OrdinalIgnoreCase)) &&
           (finding.Location.StartLine == Line || finding.Location.StartLine == Line + 1);
}
