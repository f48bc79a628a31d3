using System.Linq;
using System.Text.Json.Serialization;
using TelvoRix.Core.Model;

namespace TelvoRix.Core.Policy;

/// <summary>
/// Evaluates a scan result against a <see cref="PolicyDocument"/>. The outcome is
/// deterministic and auditable: every failed check is reported with a reason.
/// </summary>
public static class PolicyEngine
{
    /// <summary>
    /// The outcome passes only when no check adds a failure. Every check runs, so one evaluation
    /// can report several failures.
    /// </summary>
    public static PolicyEvaluation Evaluate(
        PolicyDocument policy,
        ScanResult result,
        int newFindings,
        string policyPath)
    {
        var failures = new List<PolicyFailure>();
        // Ignored rule IDs are matched case-insensitively, and ignored findings are excluded from
        // every count below.
        var ignored = new HashSet<string>(policy.IgnoreRules, StringComparer.OrdinalIgnoreCase);
        var findings = result.Findings.Where(finding => !ignored.Contains(finding.RuleId)).ToList();

        // Severity overrides only change the fail_on count. max_findings still counts each finding
        // once, whatever its severity.
        var blocking = findings
            .Select(finding => policy.SeverityOverrides.TryGetValue(finding.RuleId, out var overridden)
                ? overridden
                : finding.Severity)
            .Count(severity => severity >= policy.FailOn);
        if (blocking > 0)
        {
            failures.Add(new PolicyFailure(
                "fail_on",
                $"{blocking} finding(s) at or above '{policy.FailOn.ToWire()}'."));
        }

        // A null limit disables this check. A limit of 0 fails on any remaining finding.
        if (policy.MaxFindings is { } maxFindings && findings.Count > maxFindings)
        {
            failures.Add(new PolicyFailure("max_findings",
                $"{findings.Count} findings exceed the limit of {maxFindings}."));
        }

        // newFindings is supplied by the caller, ignored findings left out, and is not derived
        // from result here.
        if (policy.MaxNewFindings is { } maxNew && newFindings > maxNew)
        {
            failures.Add(new PolicyFailure("max_new_findings",
                $"{newFindings} new findings exceed the limit of {maxNew}."));
        }

        if (policy.ForbiddenLicenses.Count > 0)
        {
            var forbidden = new HashSet<string>(policy.ForbiddenLicenses, StringComparer.OrdinalIgnoreCase);
            foreach (var component in result.Components)
            {
                // Components with a null licence are never reported as forbidden.
                if (component.License is not null && forbidden.Contains(component.License))
                {
                    failures.Add(new PolicyFailure("forbidden_licenses",
                        $"{component.Name}@{component.Version} uses forbidden license {component.License}."));
                }
            }
        }

        // An empty allow-list disables this check.
        if (policy.AllowedLicenses.Count > 0)
        {
            var allowed = new HashSet<string>(policy.AllowedLicenses, StringComparer.OrdinalIgnoreCase);
            foreach (var component in result.Components)
            {
                // A null licence is skipped. UNKNOWN in the allow-list, in any casing, allows only
                // components whose licence is UNKNOWN.
                if (component.License is not null
                    && !allowed.Contains(component.License))
                {
                    failures.Add(new PolicyFailure("allowed_licenses",
                        $"{component.Name}@{component.Version} uses license {component.License} which is not allow-listed."));
                }
            }
        }

        return new PolicyEvaluation(failures.Count == 0, failures, policyPath);
    }
}
