namespace TelvoRix.Signatures;

/// <summary>
/// The outcome of running one rule's inline tests.
/// </summary>
/// <param name="RuleId">The id of the tested rule.</param>
/// <param name="Positive">The number of positive (must match) tests.</param>
/// <param name="Negative">The number of negative (must not match) tests.</param>
/// <param name="Failures">One message per failed check; empty when the rule passes.</param>
public sealed record RuleTestResult(string RuleId, int Positive, int Negative, IReadOnlyList<string> Failures);
